/*
 * Hosted tests of server-set bounds: the sort range, clamped to 50 here, decides which chests
 * receive, and a close request on a chest another player holds open waits and then expires with a
 * retry message.
 */
using UnityEngine;
using Xunit;

namespace HearthSort.Tests;

public class SettingsTests : Host
{
    [Fact]
    public void TheServersRangeBoundsTheSort()
    {
        // A new world whose server range is set before the client's first Hello is answered.
        World.Start();
        var server = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        server.Range.Value = 80;
        Assert.Equal(50, server.Range.Value);
        server.Range.Value = 30; World.Frame();
        var near = Chest(25); Teach(near, "Stone");
        var beyond = Chest(32); Teach(beyond, "Wood");
        var hub = Distributor(0, ("Stone", 10), ("Wood", 10));
        // With range 30 the chest at 25 receives Stone (1 + 10 = 11) while the one at 32 keeps its
        // single Wood and the distributor keeps all 10.
        Sort(hub);
        Assert.Equal(11, Count(near, "Stone"));
        Assert.Equal(1, Count(beyond, "Wood"));
        Assert.Equal(10, Count(hub, "Wood"));
    }

    [Fact]
    public void ACloseRequestWaitsWhileAnotherPlayerHasTheChestOpenAndExpires()
    {
        var chest = Chest(3); Teach(chest, "Stone");
        var hub = Distributor(0, ("Stone", 10));
        Open(hub); Gui.Hide();
        Data(hub).Set(ZDOVars.s_inUse, 1);
        // Marking the distributor in use keeps the request waiting; the message comes between 7.5
        // and 8.5 seconds and nothing moves.
        Assert.DoesNotContain("[Message]", Capture(() => World.Run(7.5f)));
        Assert.Contains("[Message] Sorting did not start because the chest was still busy or server settings were unavailable. Close it again to retry.", Capture(() => World.Run(1)));
        Assert.Equal(10, Count(hub, "Stone"));
    }
}
