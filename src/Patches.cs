/*
 * Harmony hooks into the game's chest, inventory screen, world-object and damage code. Most of
 * them test Locked, which is true when a live chest has GameState data whose uid the network
 * reports as locked. While a chest is locked, its damage is deferred or refused, and its removal,
 * saving, destruction, interaction and open, stack or take-all requests are blocked. Closing a
 * chest screen queues a sort for chests whose rules mark them as a distributor. Manual deposits
 * and quick-stacks compare item counts before and after, teach the new items to the chest's rules,
 * then store and publish them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HearthSort;

[HarmonyPatch]
internal static class Patches
{
    /// <summary>
    /// Compiled accessor for InventoryGui's private m_currentContainer, so each read skips a
    /// reflection lookup.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentField =
        AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

    /// <summary>
    /// The Unity bool check sends a null or destroyed gui to null instead of reading the field.
    /// </summary>
    internal static Container Current(InventoryGui gui) => gui ? CurrentField(gui) : null;
    /// <summary>
    /// Needs all three conditions: the chest object is alive, GameState has data for it, and the
    /// network lists that data's uid as locked.
    /// </summary>
    internal static bool Locked(Container c) => c && GameState.Data(c) is not null && Plugin.Instance.Network.IsLocked(GameState.Data(c).m_uid);

    [HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwner)), HarmonyPrefix]
    private static bool PreserveLeaseOwner(ZDO __instance) =>
        Plugin.Instance is not { } plugin || plugin.Network?.HoldServerOwner(__instance.m_uid) != true;

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RPC_ZDOData)), HarmonyPrefix]
    private static void Replication(ref ZPackage pkg)
    {
        // Only the server swaps the incoming package for the network's filtered copy; clients pass
        // it through unchanged.
        if (ZNet.instance.IsServer())
            pkg = Plugin.Instance.Network.FilterIncoming(pkg);
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage)), HarmonyPrefix]
    private static bool Damage(WearNTear __instance, HitData hit)
    {
        // Hits on a locked chest go to the network to be applied later, and the original RPC is
        // skipped.
        if (!Locked(__instance.GetComponent<Container>())) return true;
        Plugin.Instance.Network.DeferDamage(__instance, hit);
        return false;
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage)), HarmonyPrefix]
    private static bool EnvironmentalDamage(WearNTear __instance, ref bool __result)
    {
        if (!Locked(__instance.GetComponent<Container>())) return true;
        // Reports no damage applied and skips the original while locked.
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Remove)), HarmonyPrefix]
    private static bool RemovePiece(WearNTear __instance) => !Locked(__instance.GetComponent<Container>());

    /// <summary>
    /// Keeps a locked uid's world data from being destroyed by skipping the handler.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO"), HarmonyPrefix]
    private static bool DestroyWorldData(ZDOID uid) => !Plugin.Instance.Network.IsLocked(uid);

    /// <summary>
    /// Priority.Last lets other Awake postfixes finish before the chest is registered.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.Awake)), HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void Register(Container __instance) => Plugin.Instance.Registry.Register(__instance);

    /// <summary>
    /// Stops the game writing the chest's inventory while a locked transfer is in progress.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.Save)), HarmonyPrefix]
    private static bool GuardSave(Container __instance) => !Locked(__instance);

    [HarmonyPatch(typeof(Container), nameof(Container.IsInUse)), HarmonyPostfix]
    private static void BusyDuringTransfer(Container __instance, ref bool __result)
    {
        // Forces in-use only for chests locked on this machine; the null-conditionals let it run
        // before the plugin or network exists.
        if (GameState.Data(__instance) is { } data &&
            Plugin.Instance?.Network?.IsLocallyLocked(data.m_uid) == true)
            __result = true;
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact)), HarmonyPrefix]
    private static bool Interact(Container __instance, ref bool __result)
    {
        // Tells the player why the chest would not open and reports a failed interaction.
        if (!Locked(__instance)) return true;
        Plugin.Instance.Message("Chest sorting is finishing. Try again shortly.");
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(Container), nameof(Container.CanBeRemoved)), HarmonyPrefix]
    private static bool Remove(Container __instance, ref bool __result)
    {
        if (!Locked(__instance)) return true;
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(Container), nameof(Container.OnDestroyed)), HarmonyPrefix]
    private static void Destroyed(Container __instance) => Plugin.Instance.Network.Destroyed(GameState.Data(__instance));

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show)), HarmonyPostfix]
    private static void Open(InventoryGui __instance, Container container) => Plugin.Instance.Window.Observe(container);

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update)), HarmonyPrefix]
    private static bool ModalInput() =>
        !Plugin.Instance.Window.IsOpen &&
        Plugin.Instance.Window.EscapeFrame != Time.frameCount;

    [HarmonyPatch]
    private static class RequestGuard
    {
        /// <summary>
        /// One prefix serves all three request RPCs, so each name must match a Container method.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var name in new[] { "RPC_RequestOpen", "RPC_RequestStack", "RPC_RequestTakeAll" })
                yield return AccessTools.Method(typeof(Container), name);
        }

        private static bool Prefix(Container __instance, long uid, MethodBase __originalMethod)
        {
            if (!GameState.Supported(__instance)) return true;
            // A locked chest answers the requester with a denial, and the request handler is
            // skipped.
            if (Locked(__instance))
            {
                // The response name comes from the request name: "RPC_RequestOpen" loses "Request"
                // to give "RPC_Open", then gains "Response" to give "RPC_OpenResponse".
                GameState.View(__instance)?.InvokeRPC(uid,
                    __originalMethod.Name.Replace("Request", "") + "Response", false);
                return false;
            }
            // Reloads state from GameState before the request proceeds, but not while the chest is
            // already in use.
            if (!__instance.IsInUse())
                GameState.Refresh(__instance);
            return true;
        }
    }

    [HarmonyPatch]
    private static class ResponseGuard
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var name in new[] { "RPC_OpenResponse", "RPC_StackResponse", "RPC_TakeAllResponse" })
                yield return AccessTools.Method(typeof(Container), name);
        }

        private static bool Prefix(Container __instance, bool granted)
        {
            // Denied responses and unsupported chests pass straight through; a granted response
            // for a locked chest is swallowed.
            if (!granted || !GameState.Supported(__instance)) return true;
            if (Locked(__instance)) return false;
            GameState.Refresh(__instance);
            return true;
        }
    }

    [HarmonyPatch]
    private static class Close
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.Hide));
            yield return AccessTools.Method(typeof(InventoryGui), "CloseContainer");
        }

        /// <summary>
        /// Records which chest was open before Hide or CloseContainer runs.
        /// </summary>
        private static void Prefix(InventoryGui __instance, out Container __state) =>
            __state = Current(__instance);

        private static void Postfix(InventoryGui __instance, Container __state)
        {
            // Nothing was closed if no chest was open before, or the same chest is still current
            // afterwards.
            if (!__state || Current(__instance) == __state) return;
            Plugin.Instance.Window.Observe(null);
            if (!GameState.Supported(__state)) return;
            // An exception here is only logged, so the close itself still completes.
            try
            {
                if (GameState.Read(GameState.Data(__state)).Distributor)
                    Plugin.Instance.Network.Queue(__state);
            }
            catch (Exception e)
            {
                Plugin.Instance.Error("Sorting request preserved chest contents", e);
            }
        }
    }

    [HarmonyPatch]
    private static class ManualDeposit
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(InventoryGui), "OnSelectedItem");
            yield return AccessTools.Method(typeof(InventoryGui), "OnStackAll");
        }

        private static void Prefix(InventoryGui __instance, out Dictionary<string, long> __state)
        {
            var c = Current(__instance);
            // A null snapshot, taken when this client is not the owner or the chest is locked,
            // makes the postfix do nothing.
            __state = GameState.Supported(c) && c.IsOwner() && !Locked(c) ? Counts(c) : null;
        }

        private static void Postfix(InventoryGui __instance, Dictionary<string, long> __state)
        {
            var c = Current(__instance);
            // Checked again because the deposit may have changed ownership or lock state.
            if (__state is null || !GameState.Supported(c) || !c.IsOwner() || Locked(c)) return;

            try { Teach(c, __state); }
            catch (Exception e) { Plugin.Instance.Error("Chest learning", e); }
        }

        /// <summary>
        /// Teaches each item whose count rose since the snapshot. With before {Wood:10} and after
        /// {Wood:15, Stone:3}, both Wood and Stone are taught. Items that were removed are ignored.
        /// </summary>
        internal static void Teach(Container c, Dictionary<string, long> before)
        {
            var data = GameState.Data(c);
            var rules = GameState.Read(data);
            var learned = false;
            foreach (var item in Counts(c))
                if (!before.TryGetValue(item.Key, out var previous) || item.Value > previous)
                    learned |= rules.Teach(item.Key);
            // Rules are saved and published only if at least one Teach call reported a change.
            if (!learned) return;

            data.Set("hearthsort.rules.v1", rules.Encode());
            Plugin.Instance.Network.Publish(data);
        }

        /// <summary>
        /// Adds up stack sizes per drop-prefab name with ordinal keys; two Wood stacks of 50 and 20
        /// give Wood:70. Items without a drop prefab are left out.
        /// </summary>
        internal static Dictionary<string, long> Counts(Container c)
        {
            var result = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var item in c.GetInventory().GetAllItems())
                if (item.m_dropPrefab)
                {
                    var id = item.m_dropPrefab.name;
                    result.TryGetValue(id, out var amount);
                    result[id] = amount + item.m_stack;
                }
            return result;
        }
    }

    /// <summary>
    /// Applies the same before/after learning to granted quick-stack responses on a chest, using
    /// this client's ownership and lock checks.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.RPC_StackResponse))]
    private static class ClosedChestDeposit
    {
        private static void Prefix(Container __instance, bool granted, out Dictionary<string, long> __state)
        {
            __state = granted && GameState.Supported(__instance) &&
                __instance.IsOwner() && !Locked(__instance) ? ManualDeposit.Counts(__instance) : null;
        }

        private static void Postfix(Container __instance, Dictionary<string, long> __state)
        {
            if (__state is null || !GameState.Supported(__instance) ||
                !__instance.IsOwner() || Locked(__instance)) return;
            try { ManualDeposit.Teach(__instance, __state); }
            catch (Exception e) { Plugin.Instance.Error("Chest quick-stack learning", e); }
        }
    }
}
