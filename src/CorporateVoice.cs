/*
 * The machine's loudspeaker. Queue takes a voice cue with a priority; Tick plays the most urgent
 * waiting cue once the previous line has finished. Only the Announcer setting lets cues in, and
 * VoiceVolume scales the line against the machine volume, so zero mutes speech. A Company attack
 * silences the speaker and drops what was waiting. The speech recordings are not part of the
 * sources: each cue gets a silent clip of a line's length as a blank placeholder.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Nagrodomad;

internal sealed class CorporateVoice : IDisposable
{
    /// <summary>
    /// Seconds of each placeholder line, and how long a queued cue may wait before it is stale.
    /// </summary>
    const float LineLength = 1.6f, MaxWait = 4;
    readonly AudioSource speaker;
    readonly Dictionary<string, AudioClip> clips = new();
    string pending, playing;
    int pendingPriority;
    double queuedAt, busyUntil = double.NegativeInfinity;
    internal string LastPlayed { get; private set; }

    internal CorporateVoice(Transform root)
    {
        var holder = new GameObject("Prize-O-Matic loudspeaker");
        holder.transform.SetParent(root, false);
        holder.transform.localPosition = new Vector3(MachineCabinet.Center, 2.2f, .6f);
        speaker = holder.AddComponent<AudioSource>();
        speaker.playOnAwake = false;
        speaker.spatialBlend = 1;
        speaker.minDistance = 4;
        speaker.maxDistance = 32;
        speaker.rolloffMode = AudioRolloffMode.Linear;
        speaker.dopplerLevel = 0;
    }

    /// <summary>
    /// A cue replaces the waiting one unless that one has a higher priority and is still fresh.
    /// </summary>
    internal void Queue(string cue, int priority, double now)
    {
        if (!NagroLoader.Announcer.Value || string.IsNullOrEmpty(cue)) return;
        if (pending != null && pendingPriority > priority && now - queuedAt < MaxWait) return;
        pending = cue; pendingPriority = priority; queuedAt = now;
    }

    /// <summary>
    /// Drops a waiting idle remark and cuts one that is being spoken.
    /// </summary>
    internal void StopIdle(double now)
    {
        if (pending != null && pending.StartsWith("idle", StringComparison.Ordinal)) pending = null;
        if (playing != null && playing.StartsWith("idle", StringComparison.Ordinal) && now < busyUntil) { speaker.Stop(); busyUntil = now; playing = null; }
    }

    internal void Tick(double now, float volume, bool attacking)
    {
        if (attacking || !NagroLoader.Announcer.Value)
        {
            pending = null;
            if (now < busyUntil) { speaker.Stop(); busyUntil = now; }
            return;
        }
        if (pending == null || now < busyUntil) return;
        var cue = pending;
        pending = null;
        var loudness = Mathf.Clamp01(volume) * NagroLoader.VoiceVolume.Value;
        if (now - queuedAt > MaxWait || loudness <= 0) return;
        if (!clips.TryGetValue(cue, out var clip))
        {
            clip = AudioClip.Create("Prize-O-Matic announcer " + cue, (int)(LineLength * 22050), 1, 22050, false);
            clips[cue] = clip;
        }
        speaker.clip = clip;
        speaker.volume = loudness;
        speaker.Play();
        playing = LastPlayed = cue;
        busyUntil = now + clip.length;
    }

    public void Dispose()
    {
        if (speaker) speaker.Stop();
        foreach (var clip in clips.Values) if (clip) UnityEngine.Object.Destroy(clip);
        clips.Clear();
    }
}
