/*
 * Hosted tests of a full sort: closing a distributor moves its items into nearby chests whose
 * rules accept them, and the printed message reports how many moved and why any stayed. Range,
 * wards, paused rules, busy chests, stack limits, free cells and differing item data each bound
 * what moves, and totals across all chests stay unchanged.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace HearthSort.Tests;

public class SortTests : Host
{
    private static int Total(string item, params Container[] chests) => chests.Sum(c => Count(c, item));

    [Fact]
    public void ClosingADistributorSendsItsItemsToNearbyAcceptingChests()
    {
        var stone = Chest(3); var wood = Chest(0, 3); var none = Chest(-3); var far = Chest(30);
        Teach(stone, "Stone"); Teach(wood, "Wood"); Teach(far, "Stone");
        var hub = Distributor(0, ("Stone", 60), ("Wood", 20), ("Resin", 5));
        var all = new[] { stone, wood, none, far, hub };
        int stoneBefore = Total("Stone", all), woodBefore = Total("Wood", all);

        var told = Sort(hub);

        // 80 is the 60 Stone plus 20 Wood; Resin has no accepting chest, and the chest at 30 is
        // beyond range so it keeps only its taught Stone.
        Assert.Contains("[Message] Sorted 80 items. Sorting complete. Items without an available matching chest stayed in the distributor.", told);
        Assert.Equal(61, Count(stone, "Stone")); Assert.Equal(21, Count(wood, "Wood"));
        Assert.Equal(1, Count(far, "Stone")); Assert.Equal(0, none.GetInventory().NrOfItems());
        Assert.Equal(new[] { ("Resin", 5) }, hub.GetInventory().GetAllItems().Select(i => (i.m_dropPrefab.name, i.m_stack)));
        Assert.Equal(stoneBefore, Total("Stone", all)); Assert.Equal(woodBefore, Total("Wood", all));
    }

    [Fact]
    public void StacksMergeOnlyWithTheSameItemData()
    {
        var chest = Chest(3); Teach(chest, "Stone");
        var hub = Distributor(0); hub.GetInventory().AddItem(World.Item("Stone", 10, quality: 2)); hub.GetInventory().AddItem(World.Item("Stone", 10));
        Sort(hub);
        // Quality 2 Stone cannot join the taught quality 1 stack, so the chest ends with 1 + 10 =
        // 11 and a separate 10.
        Assert.Equal(new[] { (1, 11), (2, 10) }, chest.GetInventory().GetAllItems().Select(i => (i.m_quality, i.m_stack)).OrderBy(s => s.m_quality));

        // Eight Wood stacks fill the remaining cells, so the quality 3 Stone can neither merge nor
        // take a new cell.
        for (int i = 0; i < 8; i++) chest.GetInventory().AddItem(World.Item("Wood", 50));
        hub.GetInventory().AddItem(World.Item("Stone", 5, quality: 3));
        Assert.Contains("[Message] Some matching stacks have different item data and cannot be combined. Remaining items stayed in the distributor.", Sort(hub));
        Assert.Equal(5, Count(hub, "Stone"));
    }

    [Fact]
    public void ABusyChestIsTriedOnceMoreThenReportedBusy()
    {
        var chest = Chest(3); Teach(chest, "Stone");
        var hub = Distributor(0, ("Stone", 10));
        chest.SetInUse(true);
        Assert.Contains("[Message] Some storage was busy or changing owners. Remaining items stayed in the distributor.", Sort(hub));
        Assert.Equal(10, Count(hub, "Stone"));
        // The chest is freed 0.8 seconds into the second close, and the retry within the next 2
        // seconds moves all 10.
        Assert.Contains("[Message] Sorted 10 items. Sorting complete.", Capture(() => { Open(hub); Gui.Hide(); World.Run(0.8f); chest.SetInUse(false); World.Run(2); }));
    }

    [Fact]
    public void FreeSlotsAndStackLimitsBoundWhatMoves()
    {
        var chest = Chest(3); Teach(chest, "Stone");
        for (int i = 0; i < 9; i++) chest.GetInventory().AddItem(World.Item("Wood", 50));
        var hub = Distributor(0, ("Stone", 100));
        var told = Sort(hub);
        // The taught stack of 1 rises to its limit of 50, so 49 move; with storage full, 100 − 49
        // = 51 stay.
        Assert.Contains("Sorted 49 items. Matching storage is full. Remaining items stayed in the distributor.", told);
        Assert.Equal(50, Count(chest, "Stone")); Assert.Equal(51, Count(hub, "Stone"));
    }

    [Fact]
    public void APausedRuleMovesNothing()
    {
        var chest = Chest(3); Teach(chest, "Stone");
        var rules = RulesOf(chest); rules.Enable("Stone", false); Store(chest, rules);
        var hub = Distributor(0, ("Stone", 10));
        // A learned but paused rule counts as not accepting.
        Assert.Contains("[Message] No nearby chest currently accepts these items.", Sort(hub));
        Assert.Equal(10, Count(hub, "Stone"));
    }

    [Fact]
    public void ChestsBeyondTheRangeOrInsideAnotherPlayersWardGetNothing()
    {
        var far = Chest(25); Teach(far, "Stone");
        var warded = Chest(-15); Teach(warded, "Stone");
        // The ward sits on the warded chest, is enabled and was created by player 4242, not the
        // local player; the chest at 25 is outside the range used here.
        var ward = World.Build("guard_stone", new Vector3(-15, 0, 0)).GetComponent<ZNetView>().GetZDO();
        ward.Set(ZDOVars.s_enabled, true); ward.Set(ZDOVars.s_creator, 4242L);
        var hub = Distributor(0, ("Stone", 10));
        Assert.Contains("[Message] No nearby chest currently accepts these items.", Sort(hub));
        Assert.Equal(1, Count(far, "Stone")); Assert.Equal(1, Count(warded, "Stone"));
    }
}
