using System;
using System.IO;
using System.Linq;
using HearthSort.Core;
using UnityEngine;
using Xunit;

// The world is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HearthSort.Tests;

/// <summary>Each test starts a new hosted world and loads the plug-in into it, as the loader does.</summary>
public abstract class Host
{
    protected const string RulesKey = "hearthsort.rules.v1";
    protected readonly Plugin Plugin;
    protected Host() { World.Start(); Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>(); World.Frame(); }

    protected static InventoryGui Gui => InventoryGui.instance;
    protected static Inventory Pack => Player.m_localPlayer.GetInventory();
    protected static Container Chest(float x, float z = 0, string prefab = "piece_chest_wood") => World.Build(prefab, new Vector3(x, 0, z)).GetComponent<Container>();
    protected static ZDO Data(Container chest) => chest.GetComponent<ZNetView>().GetZDO();
    protected static Rules RulesOf(Container chest) => Rules.Decode(Data(chest).GetString(RulesKey));
    protected static int Count(Container chest, string item) => chest.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == item).Sum(i => i.m_stack);
    protected static ItemDrop.ItemData Carried(string item) => Pack.GetAllItems().First(i => i.m_dropPrefab.name == item);
    protected static void Open(Container chest) => chest.Interact(Player.m_localPlayer, false, false);

    /// <summary>The player opens the chest, puts one of the item in and closes it.</summary>
    protected static void Teach(Container chest, string item)
    {
        Pack.AddItem(World.Item(item, 1)); Open(chest); Gui.OnSelectedItem(Carried(item)); Gui.Hide();
    }

    protected static void Store(Container chest, Rules rules) => Data(chest).Set(RulesKey, rules.Encode());

    protected static Container Distributor(float x, params (string Item, int Count)[] items)
    {
        var hub = Chest(x);
        Store(hub, new Rules { Distributor = true });
        foreach (var (item, count) in items) hub.GetInventory().AddItem(World.Item(item, count));
        return hub;
    }

    /// <summary>The player opens and closes the distributor, then frames run; returns what was printed.</summary>
    protected static string Sort(Container hub, float seconds = 3) => Capture(() => { Open(hub); Gui.Hide(); World.Run(seconds); });

    /// <summary>Closes the distributor and runs frames until the chest's transfer is committed.</summary>
    protected static void CloseUntilCommitted(Container hub, Container chest)
    {
        Open(hub); Gui.Hide();
        for (int i = 0; i < 100 && Data(chest).GetString("hearthsort.lastTransfer") == ""; i++) World.Frame();
        Assert.True(Plugin.Instance.Network.IsLocked(Data(chest).m_uid));
    }

    /// <summary>Captures what the player is told (and the log) while the action runs.</summary>
    internal static string Capture(Action action)
    {
        var before = Console.Out; var text = new StringWriter(); Console.SetOut(text);
        try { action(); } finally { Console.SetOut(before); }
        return text.ToString();
    }
}
