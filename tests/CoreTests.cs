/*
 * Unit tests for the core types, run without a hosted world: rule sets and their Base64 text,
 * transfer planning, the lease, stack limits, sync-recovery bounds, the storage policy and
 * item-record edits. Bad stored or planned data is expected to raise InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HearthSort.Core;
using Xunit;

namespace HearthSort.Tests;

public class RulesTests
{
    /// <summary>
    /// The using statement disposes the writer before ToArray, so every written byte is already in
    /// the stream; ToArray still works on a closed MemoryStream.
    /// </summary>
    private static string Encoded(Action<BinaryWriter> write)
    {
        var stream = new MemoryStream(); using (var writer = new BinaryWriter(stream, Encoding.UTF8)) write(writer);
        return Convert.ToBase64String(stream.ToArray());
    }

    [Fact]
    public void TeachIsRefusedForADistributorAndAKnownIdAndStopsAtTheCap()
    {
        var rules = new Rules();
        Assert.True(rules.Teach("Stone"));
        Assert.False(rules.Teach("Stone"));
        // Together with "Stone" this teaches exactly Rules.MaximumEntries ids, which the next line
        // pins at 1024; the id after that throws instead of returning false.
        for (int i = 1; i < Rules.MaximumEntries; i++) Assert.True(rules.Teach("item" + i));
        Assert.Equal(1024, rules.Items.Count);
        Assert.Throws<InvalidDataException>(() => rules.Teach("one more"));
        Assert.False(new Rules { Distributor = true }.Teach("Wood"));
    }

    [Fact]
    public void EnableAlwaysRaisesTheRevisionAndDeleteOnlyWhenSomethingGoes()
    {
        var rules = new Rules(); rules.Teach("Stone");
        rules.Enable("Stone", true);
        // Teach then Enable leaves the revision at 2; deleting an absent id keeps it there, and
        // deleting a present one makes it 3.
        Assert.Equal(2, rules.Revision);
        rules.Delete("Wood");
        Assert.Equal(2, rules.Revision);
        rules.Delete("Stone");
        Assert.Equal(3, rules.Revision);
        Assert.Throws<InvalidDataException>(() => rules.Enable("Stone", false));
    }

    [Fact]
    public void EncodeThenDecodeGivesTheSameText()
    {
        var rules = new Rules { Distributor = true, Revision = 7 }; rules.Items["Wood"] = false; rules.Items["Stone"] = true;
        var text = rules.Encode();
        // Comparing re-encoded text checks the flag, the revision and both items with their states
        // at once; null decodes to a set at revision 0.
        Assert.Equal(text, Rules.Decode(text).Encode());
        Assert.Equal(0, Rules.Decode(null).Revision);
    }

    [Fact]
    public void DecodeRefusesAnotherVersionDuplicatesTrailingDataAndOversizedText()
    {
        // Writes the layout Decode reads: a version int, a long, a bool, the id count, then each
        // length-prefixed id followed by true.
        void Entries(BinaryWriter w, int version, params string[] ids) { w.Write(version); w.Write(1L); w.Write(false); w.Write(ids.Length); foreach (var id in ids) { w.Write(id); w.Write(true); } }
        // Each refused input has exactly one defect: version 2, a repeated id, one trailing byte,
        // or 400,004 characters of text; the last line shows the same layout without a defect
        // decodes.
        Assert.Throws<InvalidDataException>(() => Rules.Decode(Encoded(w => Entries(w, 2))));
        Assert.Throws<InvalidDataException>(() => Rules.Decode(Encoded(w => Entries(w, 1, "Stone", "Stone"))));
        Assert.Throws<InvalidDataException>(() => Rules.Decode(Encoded(w => { Entries(w, 1, "Stone"); w.Write((byte)0); })));
        Assert.Throws<InvalidDataException>(() => Rules.Decode(new string('A', 400_004)));
        Assert.Equal(new[] { "Stone" }, Rules.Decode(Encoded(w => Entries(w, 1, "Stone"))).Items.Keys);
    }
}

public class TransferTests
{
    private static Stock S(string id, int quantity, int x, string fingerprint = "f", int limit = 10) => new() { Id = id, Fingerprint = fingerprint, Quantity = quantity, Limit = limit, X = x };

    [Fact]
    public void ItemsThatDifferOnlyInFingerprintNeverMerge()
    {
        // With grid arguments 2 and 1 there are two destination cells; "x" cannot join "y" and
        // takes the free cell at X 1, emptying the source.
        var plan = Transfer.Plan(new[] { S("a", 5, 0, "x") }, new[] { S("a", 5, 0, "y") }, 2, 1, _ => true);
        Assert.Equal(new[] { ("y", 5, 0), ("x", 5, 1) }, plan.Destination.Select(s => (s.Fingerprint, s.Quantity, s.X)));
        Assert.Empty(plan.Source);
    }

    [Fact]
    public void TheBudgetCountsOnlyStacksThatMoved()
    {
        // Trace: destination "b" already holds its limit of 10, so source "b" stays and uses no
        // budget; the first "c" merges into destination "c" (1 + 3 = 4), moving 3 and spending the
        // one-stack budget, so the second "c" stays.
        var plan = Transfer.Plan(new[] { S("b", 3, 0), S("c", 3, 1), S("c", 3, 2) }, new[] { S("b", 10, 0), S("c", 1, 1) }, 2, 1, _ => true, stackBudget: 1);
        Assert.Equal(3, plan.Moved);
        Assert.Equal(new[] { ("b", 3), ("c", 3) }, plan.Source.Select(s => (s.Id, s.Quantity)));
    }

    [Fact]
    public void BoundsAndDuplicateDestinationSlotsAreRefused()
    {
        // Bounds of 32 by 32 are accepted and 64 by 32 refused; the last plan puts two destination
        // stacks in cell X 1.
        Assert.Equal(0, Transfer.Plan(new Stock[0], new Stock[0], 32, 32, _ => true).Moved);
        Assert.Throws<InvalidDataException>(() => Transfer.Plan(new Stock[0], new Stock[0], 64, 32, _ => true));
        Assert.Throws<InvalidDataException>(() => Transfer.Plan(new[] { S("a", 1, 0) }, new[] { S("a", 1, 1), S("b", 1, 1) }, 2, 1, _ => true));
    }
}

public class LeaseTests
{
    [Fact]
    public void PrepareCommitReleaseAndAbortFollowTheOwners()
    {
        var lease = new Lease(1, new Dictionary<string, long> { ["a"] = 10, ["b"] = 20 });
        // Prepare succeeds only when both numbers match chest "a"'s 10; repeating it succeeds
        // again, and the phase stays Preparing until "b" is prepared too.
        Assert.False(lease.Prepare(1, "a", 11, 10));
        Assert.False(lease.Prepare(1, "a", 10, 11));
        Assert.True(lease.Prepare(1, "a", 10, 10));
        Assert.True(lease.Prepare(1, "a", 10, 10));
        Assert.Equal(LeasePhase.Preparing, lease.Phase);
        Assert.True(lease.Prepare(1, "b", 20, 20));
        Assert.Equal(LeasePhase.Ready, lease.Phase);

        // A check that fails for any chest makes Commit return false and keeps the lease Ready for
        // another try.
        Assert.False(lease.Commit((chest, owner) => chest == "a"));
        Assert.Equal(LeasePhase.Ready, lease.Phase);
        Assert.True(lease.Commit((chest, owner) => true));

        Assert.True(lease.Applied(1, "a", 10));
        // CanRelease is false when the check holds for every owner and true when it fails for
        // owner 20; Abort after a commit throws.
        Assert.False(lease.CanRelease(owner => true));
        Assert.True(lease.CanRelease(owner => owner != 20));
        Assert.Throws<InvalidOperationException>(lease.Abort);
    }
}

public class StackLimitsTests
{
    [Fact]
    public void DuplicatesAndOutOfRangeLimitsAreRefusedAndCoversIsExact()
    {
        var limits = new StackLimits();
        // Limits of 0 and 65536 are refused and 50 is accepted; a second limit for the same id is
        // refused even with another value.
        Assert.Throws<InvalidDataException>(() => limits.Add(1, 0));
        Assert.Throws<InvalidDataException>(() => limits.Add(1, 65536));
        limits.Add(1, 50);
        Assert.Throws<InvalidDataException>(() => limits.Add(1, 20));
        Assert.True(limits.Covers(new[] { 1, 1 }));
        Assert.False(limits.Covers(new[] { 1, 2 }));
        Assert.False(limits.Covers(new int[0]));
    }
}

public class SyncRecoveryTests
{
    [Fact]
    public void SettlingCloseRequestsAndRevisionsFollowTheirBounds()
    {
        // Settling needs the first value to reach 8 (7.9 does not) and the third to lie between 0
        // and 7; 8 and -1 both fail.
        Assert.False(SyncRecovery.ShouldSettle(7.9f, 0, 0));
        Assert.True(SyncRecovery.ShouldSettle(8, 0, 7));
        Assert.False(SyncRecovery.ShouldSettle(8, 0, 8));
        Assert.False(SyncRecovery.ShouldSettle(8, 0, -1));

        // At 8 of 8 the request expires; at 1 of 8, Send needs the first flag true and the second
        // false, and the other shown pairs wait.
        Assert.Equal(CloseRequestAction.Expire, SyncRecovery.CloseRequest(8, 8, false, true));
        Assert.Equal(CloseRequestAction.Wait, SyncRecovery.CloseRequest(1, 8, false, false));
        Assert.Equal(CloseRequestAction.Wait, SyncRecovery.CloseRequest(1, 8, true, true));
        Assert.Equal(CloseRequestAction.Send, SyncRecovery.CloseRequest(1, 8, true, false));

        // The result is one above the larger argument in either order (5 and 7 give 8); from
        // uint.MaxValue it throws.
        Assert.Equal(8u, SyncRecovery.NextRevision(5, 7));
        Assert.Equal(8u, SyncRecovery.NextRevision(7, 5));
        Assert.Throws<InvalidDataException>(() => SyncRecovery.NextRevision(uint.MaxValue, 1));
    }
}

public class StoragePolicyTests
{
    [Fact]
    public void EachConditionAndExclusionDecides()
    {
        Assert.True(StoragePolicy.Eligible(true, true, true, false, false, false));
        for (int i = 0; i < 6; i++)
        {
            // Each pass flips one of the six flags from the passing baseline, and every single
            // flip must make the policy refuse.
            var flags = new[] { true, true, true, false, false, false }; flags[i] = !flags[i];
            Assert.False(StoragePolicy.Eligible(flags[0], flags[1], flags[2], flags[3], flags[4], flags[5]));
        }
    }
}

public class ItemRecordTests
{
    // prefab hash, x, y, quality, flags (8: a stack follows), stack 20, durability, state (bit 0 set)
    private static readonly byte[] Record = { 1, 2, 3, 4, 5, 6, 1, 8, 20, 0, 0, 0, 200, 66, 1 };

    [Fact]
    public void NormalizeClearsTheStateBitOfFormat109OnACopyOnly()
    {
        // Format 109 clears the trailing state byte on the returned record while Record keeps its
        // 1; format 110 returns equal bytes and 108 is refused.
        var normalized = ItemRecord.Normalize(Record, 109);
        Assert.Equal(0, normalized[^1]);
        Assert.Equal(1, Record[^1]);
        Assert.Equal(Record, ItemRecord.Normalize(Record, 110));
        Assert.Throws<InvalidDataException>(() => ItemRecord.Normalize(Record, 108));
    }

    [Fact]
    public void PlaceWritesTheCellAndAQuantityFieldOnlyAboveOne()
    {
        // At quantity 1 the flags byte becomes 0 and the two stack bytes are gone, with the cell
        // written as 7, 9; placing 30 at 0, 0 restores flag 8 and the stack field.
        var one = ItemRecord.Place(Record, 1, 7, 9);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 7, 9, 1, 0, 0, 0, 200, 66, 1 }, one);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 0, 0, 1, 8, 30, 0, 0, 0, 200, 66, 1 }, ItemRecord.Place(one, 30, 0, 0));
    }
}
