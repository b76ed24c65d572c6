/*
 * Moves a JSON snapshot over the network in bounded pieces. Split cuts it into numbered fragments
 * of at most 12000 characters tagged with a revision, and SnapshotAssembly collects them until the
 * set is complete, then returns the joined text. Only one revision is assembled at a time: a newer
 * revision discards the partial one, and older or already accepted revisions are ignored.
 */
using System;
using System.Collections.Generic;

namespace Nagrodomad {
    [Serializable]
    internal sealed class SnapshotFragment {
        public long Revision;
        public int Index;
        public int Count;
        public string Data;
    }

    internal sealed class SnapshotAssembly {
        /// <summary>
        /// MaximumParts rounds up, so 2000000 / 12000 gives 167 fragments.
        /// </summary>
        internal const int MaximumCharacters = 2000000, FragmentCharacters = 12000; const int MaximumParts = (MaximumCharacters + FragmentCharacters - 1) / FragmentCharacters; string[] parts; int received, length;
        internal long Revision { get; private set; }
        /// <summary>
        /// Because this is an iterator, the argument check runs only when enumeration starts.
        /// Example: 25000 characters become fragments of 12000, 12000 and 1000, each with Count 3.
        /// </summary>
        internal static IEnumerable<SnapshotFragment> Split(string json, long revision) { if (string.IsNullOrEmpty(json) || json.Length > MaximumCharacters || revision < 1) throw new ArgumentException("Invalid snapshot transfer."); int count = (json.Length + FragmentCharacters - 1) / FragmentCharacters; for (int i = 0; i < count; i++) yield return new SnapshotFragment { Revision = revision, Index = i, Count = count, Data = json.Substring(i * FragmentCharacters, Math.Min(FragmentCharacters, json.Length - i * FragmentCharacters)) }; }
        /// <summary>
        /// Returns the full JSON once every index has arrived, and null otherwise. A resent
        /// identical fragment is ignored, but a different one for the same index throws, as does a
        /// count that disagrees with the revision in progress.
        /// </summary>
        internal string Add(SnapshotFragment fragment, long acceptedRevision) { if (fragment == null || fragment.Revision < 1 || fragment.Count < 1 || fragment.Count > MaximumParts || fragment.Index < 0 || fragment.Index >= fragment.Count || string.IsNullOrEmpty(fragment.Data) || fragment.Data.Length > FragmentCharacters) throw new FormatException("Invalid snapshot fragment."); if (fragment.Revision <= acceptedRevision || fragment.Revision < Revision) return null; if (parts == null || fragment.Revision > Revision) { Reset(); Revision = fragment.Revision; parts = new string[fragment.Count]; } if (fragment.Count != parts.Length) throw new FormatException("Snapshot fragment count changed."); if (parts[fragment.Index] != null) { if (parts[fragment.Index] != fragment.Data) throw new FormatException("Conflicting snapshot fragment."); return null; } if (length + fragment.Data.Length > MaximumCharacters) throw new FormatException("Snapshot transfer is too large."); parts[fragment.Index] = fragment.Data; received++; length += fragment.Data.Length; if (received != parts.Length) return null; var json = string.Concat(parts); Reset(); return json; }
        /// <summary>
        /// Also called after completion, so the next revision starts from an empty state.
        /// </summary>
        internal void Reset() { parts = null; Revision = 0; received = length = 0; }
    }
}
