/*
 * Loads the plug-in into a fresh world and checks that it reports and owns exactly 24 patched
 * methods under Plugin.Guid, then that destroying its game object clears Plugin.Instance and
 * leaves no patch owned by it.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace HearthSort.Tests;

public class LoadTests
{
    [Fact]
    public void LoadsWithEveryHookVerifiedAndDestroyingItRemovesThem()
    {
        World.Start();
        var log = Host.Capture(() => new GameObject("BepInEx_Manager").AddComponent<Plugin>());
        Assert.Contains("Hearth Sort 0.1.17 loaded; all 24 chest, UI and ownership patch targets verified.", log);
        Assert.Equal(24, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)));
        Object.Destroy(Plugin.Instance.gameObject);
        Assert.Null(Plugin.Instance);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
    }
}
