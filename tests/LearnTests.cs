/*
 * Hosted tests of rule learning: a chest learns an item when its count in the chest rises, whether
 * by placing one, stacking all or a remote stack request, and the learned ids are read back from
 * the rules stored on the chest's world data. Personal chests and refused in-use requests learn
 * nothing.
 */
using System.Linq;
using Xunit;

namespace HearthSort.Tests;

public class LearnTests : Host
{
    [Fact]
    public void ItemsPutIntoAChestTeachItAndTheRulesAreKeptOnItsWorldData()
    {
        var chest = Chest(2); var other = Chest(-2); var closed = Chest(0, 2);
        Teach(chest, "Stone");
        other.GetInventory().AddItem(World.Item("Wood", 1)); Pack.AddItem(World.Item("Wood", 3));
        Open(other); Gui.OnStackAll(); Gui.Hide();
        closed.GetInventory().AddItem(World.Item("Resin", 1)); Pack.AddItem(World.Item("Resin", 2));
        // The request is sent as an RPC without opening the chest; it still moves the two carried
        // Resin, giving 3.
        closed.GetComponent<ZNetView>().InvokeRPC("RPC_RequestStack", Player.m_localPlayer.GetPlayerID());

        Assert.Equal(new[] { "Stone" }, RulesOf(chest).Items.Keys);
        Assert.Equal(new[] { "Wood" }, RulesOf(other).Items.Keys);
        Assert.Equal(new[] { "Resin" }, RulesOf(closed).Items.Keys);
        Assert.True(RulesOf(closed).Accepts("Resin"));
        Assert.Equal(3, Count(closed, "Resin"));
    }

    [Fact]
    public void OnlyItemsWhoseCountRoseAreLearnedAndNotOnPersonalChestsOrDeniedStacks()
    {
        var chest = Chest(2);
        chest.GetInventory().AddItem(World.Item("Stone", 5));
        Pack.AddItem(World.Item("Wood", 1));
        // Stone is already in the chest and its count does not rise, so only the added Wood is
        // learned.
        Open(chest); Gui.OnSelectedItem(chest.GetInventory().GetAllItems().First()); Gui.OnSelectedItem(Carried("Wood")); Gui.Hide();
        Assert.Equal(new[] { "Wood" }, RulesOf(chest).Items.Keys);

        var personal = Chest(-2, 0, "piece_chest_private");
        Teach(personal, "Stone");
        Assert.NotEqual(0, Count(personal, "Stone"));
        Assert.Empty(RulesOf(personal).Items);

        var busy = Chest(0, 2);
        busy.GetInventory().AddItem(World.Item("Resin", 1)); Pack.AddItem(World.Item("Resin", 2));
        busy.SetInUse(true);
        // An in-use chest refuses the stack request with a message and learns nothing.
        var told = Capture(() => busy.GetComponent<ZNetView>().InvokeRPC("RPC_RequestStack", Player.m_localPlayer.GetPlayerID()));
        Assert.Contains("This chest is in use.", told);
        Assert.Empty(RulesOf(busy).Items);
    }
}
