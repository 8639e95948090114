/*
 * Hosted tests of the lock a committed transfer puts on a receiving chest: while it holds,
 * opening, damage, removal, destruction, owner change and incoming position data are held back or
 * refused, and they resume once the transfer ends. Each test starts from a chest taught Stone at 3
 * and a distributor at 0 holding 10 Stone.
 */
using UnityEngine;
using Xunit;

namespace HearthSort.Tests;

public class ProtectTests : Host
{
    private readonly Container chest, other, hub;
    public ProtectTests()
    {
        chest = Chest(3); Teach(chest, "Stone"); other = Chest(-3);
        hub = Distributor(0, ("Stone", 10));
    }

    [Fact]
    public void AChestHeldByATransferRefusesToOpenUntilItEnds()
    {
        CloseUntilCommitted(hub, chest);
        bool opened = true;
        Assert.Contains("[Message] Chest sorting is finishing. Try again shortly.", Capture(() => opened = chest.Interact(Player.m_localPlayer, false, false)));
        Assert.False(opened || InventoryGui.IsVisible());
        World.Run(2);
        Assert.True(chest.Interact(Player.m_localPlayer, false, false));
        Assert.True(InventoryGui.IsVisible() && chest.IsInUse());
    }

    [Fact]
    public void HitsRequestsAndWorldDataWaitForTheTransfer()
    {
        CloseUntilCommitted(hub, chest);
        var piece = chest.GetComponent<WearNTear>();
        piece.Damage(new HitData { m_damage = 10 });
        Assert.False(piece.ApplyDamage(5));
        Assert.Equal(100, piece.m_health);
        Assert.False(chest.CanBeRemoved());
        // Removal, ZDO destruction and an owner change all leave the chest present, valid and
        // locally owned.
        piece.RPC_Remove(0); ZDOMan.instance.DestroyZDO(Data(chest)); Data(chest).SetOwner(4242);
        Assert.True(chest && Data(chest).IsValid() && Data(chest).IsOwner());

        var told = Capture(() => chest.GetComponent<ZNetView>().InvokeRPC("RPC_RequestOpen", World.PlayerID));
        Assert.Contains("[Message] This chest is in use.", told);
        Assert.False(InventoryGui.IsVisible());

        var data = new ZPackage(); data.Write(0);
        foreach (var z in new[] { Data(chest), Data(other) })
        {
            var values = new ZPackage(); values.Write(z.GetPrefab()); values.Write(0);
            // Each entry carries the ZDO's id, owner revision, a data revision five ahead, owner,
            // a new position and its prefab values; ZDOID.None ends the list.
            data.Write(z.m_uid); data.Write((ushort)z.OwnerRevision); data.Write(z.DataRevision + 5); data.Write(z.GetOwner()); data.Write(new Vector3(1, 2, 3)); data.Write(values);
        }
        data.Write(ZDOID.None);
        ZDOMan.instance.RPC_ZDOData(0, new ZPackage(data.GetArray()));
        // Only the locked chest keeps its position; the unlocked one takes the sent position.
        Assert.Equal(new Vector3(3, 0, 0), Data(chest).GetPosition());
        Assert.Equal(new Vector3(1, 2, 3), Data(other).GetPosition());

        World.Run(2);
        // After the lock ends, the held 10 damage lands and the chest holds 11 Stone: its taught
        // one plus the 10.
        Assert.Equal(90, piece.m_health);
        Assert.Equal(11, Count(chest, "Stone"));
    }

    [Fact]
    public void ACommitWhoseOwnerNeverAcknowledgesSettlesAfterEightSeconds()
    {
        CloseUntilCommitted(hub, chest);
        // Per the test name, the owner never acknowledges here; the settle message appears only
        // between 7.5 and 8.5 seconds, with the lock still held.
        Data(chest).Set(ZDOVars.s_items, new byte[] { 110, 0, 0, 0, 0, 0 });
        Assert.DoesNotContain("still synchronizing", Capture(() => World.Run(7.5f)));
        Assert.Contains("[Message] Sorted 10 items. This chest is still synchronizing. Other available chests can continue sorting.", Capture(() => World.Run(1)));
        Assert.True(Plugin.Instance.Network.IsLocked(Data(chest).m_uid));
    }
}
