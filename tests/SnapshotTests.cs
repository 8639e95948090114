/*
 * Tests of reading inventory bytes into stock for a 5 by 2 grid and encoding them back: bad cells
 * and trailing bytes are refused, and format 109 input is written out as format 110.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace HearthSort.Tests;

public class SnapshotTests : Host
{
    /// <summary>An inventory in the item-record layout: format, count, then Stone records.</summary>
    private static byte[] Inventory(int format, params (int X, int Y, int Stack)[] stones)
    {
        // Format and a ushort count, then per stone: its hash, cell, a quality of 1, flag 8, the
        // stack, durability 100 and a state byte set only for format 109.
        var pkg = new ZPackage(); pkg.Write(format); pkg.Write((ushort)stones.Length);
        foreach (var (x, y, stack) in stones)
        {
            pkg.Write("Stone".GetStableHashCode()); pkg.Write((byte)x); pkg.Write((byte)y); pkg.Write((byte)1); pkg.Write((byte)8);
            pkg.Write((ushort)stack); pkg.Write(100f); pkg.Write((byte)(format == 109 ? 1 : 0));
        }
        return pkg.GetArray();
    }

    [Fact]
    public void ReadRefusesOverlappingOrOutOfGridSlotsAndTrailingBytes()
    {
        Assert.Throws<InvalidDataException>(() => Snapshot.Read(Inventory(110, (0, 0, 5), (0, 0, 5)), 5, 2));
        // X 5 lies outside five columns, while (4, 1), the last cell, is accepted.
        Assert.Throws<InvalidDataException>(() => Snapshot.Read(Inventory(110, (5, 0, 5)), 5, 2));
        Assert.Throws<InvalidDataException>(() => Snapshot.Read(Inventory(110, (0, 0, 5)).Append((byte)0).ToArray(), 5, 2));
        Assert.Single(Snapshot.Read(Inventory(110, (4, 1, 5)), 5, 2).Stock);
    }

    [Fact]
    public void EncodingAFormat109InventoryWritesFormat110ThatReadsBackToTheSameStacks()
    {
        var snapshot = Snapshot.Read(Inventory(109, (0, 0, 5), (3, 1, 1)), 5, 2);
        var encoded = snapshot.Encode(snapshot.Stock);
        // BitConverter reads the leading int, which must be 110, and reading again returns the
        // same ids, fingerprints, quantities and cells.
        Assert.Equal(110, System.BitConverter.ToInt32(encoded, 0));
        var again = Snapshot.Read(encoded, 5, 2);
        Assert.Equal(snapshot.Stock.Select(s => (s.Id, s.Fingerprint, s.Quantity, s.X, s.Y)), again.Stock.Select(s => (s.Id, s.Fingerprint, s.Quantity, s.X, s.Y)));
    }
}
