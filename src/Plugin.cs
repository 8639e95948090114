/*
 * BepInEx entry point that binds the server-controlled Range setting and creates the registry,
 * network and chest window. It then checks that the game members it relies on exist, applies every
 * Harmony patch in the assembly and confirms each hook attached. Any failure during this start-up
 * unpatches everything and leaves the plugin stopped. Each frame it updates the network and then
 * the window, and it closes the window if either throws.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace HearthSort;

[BepInPlugin(Guid, "Hearth Sort", Version)]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony id, and checked as the patch owner during verification.
    /// </summary>
    public const string Guid = "lormelor.hearthsort";
    public const string Version = "0.1.17";
    /// <summary>
    /// Patches reach the components through this; it is set in Awake and cleared in OnDestroy.
    /// </summary>
    internal static Plugin Instance;
    internal ChestRegistry Registry;
    internal SortingNetwork Network;
    internal ChestWindow Window;
    /// <summary>
    /// Distance in metres, default 20 and limited to 5–50; only admins can change it.
    /// </summary>
    internal ConfigEntry<float> Range;
    private Harmony patches;
    private bool stopped;

    private void Awake()
    {
        // Set before patching, since every patch reads Instance.
        Instance = this;
        Range = Config.Bind("Sorting", "Range", 20f,
            new ConfigDescription("Maximum chest-to-chest distance in metres. Server controls this setting.",
                new AcceptableValueRange<float>(5, 50), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        Registry = new ChestRegistry();
        Network = new SortingNetwork();
        Window = new ChestWindow();
        try
        {
            // The API check runs before any patch is applied, so a missing game member fails
            // start-up before anything is hooked.
            ValidateApi();
            patches = new Harmony(Guid);
            patches.PatchAll(typeof(Patches).Assembly);
            VerifyPatches();
            Logger.LogInfo("Hearth Sort 0.1.17 loaded; all 24 chest, UI and ownership patch targets verified.");
        }
        catch (Exception e)
        {
            // Makes Update do nothing for the rest of the session.
            stopped = true;
            patches?.UnpatchSelf();
            Logger.LogError("Hearth Sort disabled before use: " + e);
        }
    }

    /// <summary>
    /// First pass covers the 14 attributed methods declared directly on Patches; GetMethods does
    /// not return methods of nested classes. Each hook must appear in the prefix list if marked
    /// HarmonyPrefix, otherwise in the postfix list, owned by Guid and pointing at that exact
    /// method.
    /// </summary>
    private static void VerifyPatches()
    {
        var verified = 0;
        foreach (var patch in typeof(Patches).GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic))
            if (Attribute.GetCustomAttribute(patch, typeof(HarmonyPatch)) is HarmonyPatch declaration)
            {
                var target = AccessTools.Method(declaration.info.declaringType, declaration.info.methodName);
                var info = Harmony.GetPatchInfo(target);
                var entries = Attribute.IsDefined(patch, typeof(HarmonyPrefix))
                    ? info?.Prefixes : info?.Postfixes;
                if (entries is null || !entries.Any(p => p.owner == Guid && p.PatchMethod == patch))
                    throw new InvalidOperationException($"Required hook did not attach: {target.DeclaringType.Name}.{target.Name}");
                verified++;
            }

        // The nested patch classes target these 10 methods; here only the presence of Guid among
        // the patch owners is checked.
        Type[] types = { typeof(Container), typeof(InventoryGui) };
        string[][] names =
        {
            new[] { "RPC_RequestOpen", "RPC_RequestStack", "RPC_RequestTakeAll", "RPC_OpenResponse",
                "RPC_StackResponse", "RPC_TakeAllResponse" },
            new[] { "Hide", "CloseContainer", "OnSelectedItem", "OnStackAll" }
        };
        for (var i = 0; i < types.Length; i++)
            foreach (var name in names[i])
            {
                var target = AccessTools.Method(types[i], name);
                var info = Harmony.GetPatchInfo(target);
                if (info is null || !info.Owners.Contains(Guid))
                    throw new InvalidOperationException($"Required hook did not attach: {types[i].Name}.{name}");
                verified++;
            }
        // 14 directly attributed hooks plus 10 nested targets make 24.
        if (verified != 24)
            throw new InvalidOperationException("Unexpected Hearth Sort hook count: " + verified);
    }

    private static void ValidateApi()
    {
        // Throws before patching if the GameState delegates or the container revision field are
        // missing.
        if (GameState.Load is null || GameState.Save is null || GameState.Changed is null ||
            AccessTools.Field(typeof(Container), "m_lastRevision") is null)
            throw new MissingMemberException("Container persistence contract changed.");
        foreach (var name in new[] { "RPC_RequestOpen", "RPC_RequestStack", "RPC_RequestTakeAll",
            "RPC_OpenResponse", "RPC_StackResponse", "RPC_TakeAllResponse", "OnDestroyed", "CanBeRemoved" })
            if (AccessTools.Method(typeof(Container), name) is null)
                throw new MissingMethodException(typeof(Container).Name, name);
        foreach (var name in new[] { "Show", "Hide", "CloseContainer", "OnSelectedItem", "OnStackAll" })
            if (AccessTools.Method(typeof(InventoryGui), name) is null)
                throw new MissingMethodException(typeof(InventoryGui).Name, name);
        if (AccessTools.Method(typeof(ZDOMan), "FindObjects",
                new[] { typeof(Vector2s), typeof(System.Collections.Generic.List<ZDO>), typeof(System.Collections.Generic.HashSet<ZoneSystem.SectorIndex>) }) is null ||
            AccessTools.Method(typeof(ZDOMan), "RPC_ZDOData") is null)
            throw new MissingMemberException("World replication contract changed.");
    }

    private void Update()
    {
        if (stopped) return;
        try
        {
            // The network updates before the window each frame.
            Network.Update();
            Window.Update();
        }
        catch (Exception e)
        {
            Logger.LogError(e);
            // After an error the window is closed and updates continue on the next frame.
            Window.Close();
        }
    }

    private void OnDestroy()
    {
        Window?.Close();
        patches?.UnpatchSelf();
        Instance = null;
    }

    /// <summary>
    /// Logs only the exception message, not its stack trace.
    /// </summary>
    internal void Error(string message, Exception e) => Logger.LogWarning($"{message}: {e.Message}");
    internal void Trace(string message) => Logger.LogDebug(message);
    internal void Warn(string message) => Logger.LogWarning(message);
    internal void Message(string message)
    {
        // Does nothing when there is no local player.
        if (Player.m_localPlayer)
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, message);
    }
}
