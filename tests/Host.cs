using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using HearthSort;
using HearthSort.Core;
using UnityEngine;
using Xunit;

// The world is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HearthSort.Tests;

/// <summary>Each test starts a new hosted world and loads the plug-in into it, as the loader does.</summary>
public abstract class Host
{
    protected readonly Plugin Plugin;
    protected Host() { World.Start(); Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>(); World.Frame(); }

    protected static Container Chest(float x, string prefab = "piece_chest_wood") => World.Build(prefab, new Vector3(x, 0, 0)).GetComponent<Container>();
    protected static ZDO Data(Container chest) => chest.GetComponent<ZNetView>().GetZDO();
    protected static Rules RulesOf(Container chest) => Rules.Decode(Data(chest).GetString("hearthsort.rules.v1"));
    protected static Inventory Pack => Player.m_localPlayer.GetInventory();
    protected static void Open(Container chest) { chest.Interact(Player.m_localPlayer, false, false); }

    /// <summary>Captures what the player is told (and the log) while the action runs.</summary>
    internal static string Capture(Action action)
    {
        var before = Console.Out; var text = new StringWriter(); Console.SetOut(text);
        try { action(); } finally { Console.SetOut(before); }
        return text.ToString();
    }
}
