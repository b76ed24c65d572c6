/*
 * Tests SnapshotAssembly, which splits a JSON string into parts tagged with a revision and joins
 * them back: 25003 characters make three parts and 13000 make two. Add returns null until a
 * revision's last part arrives, then returns the whole string; repeated parts are ignored and
 * parts may arrive in any order.
 */
using System;
using System.Linq;
using Nagrodomad;
using Xunit;

public class SnapshotAssemblyTests
{
    [Fact]
    public void FragmentsReassembleInAnyOrderAndStaleRevisionsAreIgnored()
    {
        var json = new string('x', 25000) + "end";
        var parts = SnapshotAssembly.Split(json, 4).ToArray();
        Assert.Equal(3, parts.Length);
        var assembly = new SnapshotAssembly();
        Assert.Null(assembly.Add(parts[2], 0));
        Assert.Null(assembly.Add(parts[2], 0));
        Assert.Null(assembly.Add(parts[0], 0));
        Assert.Equal(json, assembly.Add(parts[1], 0));
        Assert.Null(assembly.Add(SnapshotAssembly.Split("old", 4).Single(), 4));
    }

    [Fact]
    public void NewerRevisionDropsThePartialOneAndConflictsThrow()
    {
        var assembly = new SnapshotAssembly();
        var old = SnapshotAssembly.Split(new string('a', 13000), 2).ToArray();
        Assert.Null(assembly.Add(old[0], 0));
        // A complete part of revision 3 wins over the unfinished revision 2, and revision 2's
        // remaining part then gives null.
        Assert.Equal("new", assembly.Add(SnapshotAssembly.Split("new", 3).Single(), 0));
        Assert.Null(assembly.Add(old[1], 3));
        var parts = SnapshotAssembly.Split(new string('b', 13000), 5).ToArray();
        assembly.Add(parts[0], 0);
        // Resending part 0 of the same revision with different data throws FormatException;
        // splitting an empty string throws ArgumentException.
        parts[0].Data = "changed";
        Assert.Throws<FormatException>(() => assembly.Add(parts[0], 0));
        Assert.Throws<ArgumentException>(() => SnapshotAssembly.Split("", 1).ToArray());
    }
}
