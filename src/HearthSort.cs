/*
 * Turns a chest's serialized inventory bytes into a validated snapshot of stock entries, rebuilds
 * item lists or format-110 bytes from those entries, and installs decoded contents into a live
 * container. GameState gathers the reflection handles, eligibility checks and access checks that
 * the other types call before they touch a chest. ChestRegistry keeps loaded chests in a 20-unit
 * grid for range queries. ChestRegistration removes a chest from that grid when its object is
 * destroyed. AcceptanceNavigation passes UI move events to a chest window.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using HearthSort.Core;

namespace HearthSort;

/// <summary>
/// Calls RowIndex each time a move arrives, so the row reflects the window's current layout. Use()
/// marks the event consumed after Window.Navigate handles it.
/// </summary>
public sealed class AcceptanceNavigation : MonoBehaviour, IMoveHandler {
    internal ChestWindow Window;
    internal Func<int> RowIndex;
    internal bool DeleteColumn;
    public void OnMove(AxisEventData data) { Window.Navigate(RowIndex(), DeleteColumn, data.moveDir); data.Use(); }
}
internal static class GameState {
    /// <summary>
    /// Stable hash of a prefab name. It is compared with a ZDO's prefab hash and passed to the
    /// eligibility policy as one of its flags.
    /// </summary>
    private static readonly int PersonalChest = "piece_chest_private".GetStableHashCode();
    /// <summary>
    /// ZDO string key that holds the encoded rules. Read decodes them with Rules.Decode.
    /// </summary>
    internal const string RulesKey = "hearthsort.rules.v1";
    /// <summary>
    /// Parameterless Container methods resolved once through Harmony so they can be invoked by
    /// reflection.
    /// </summary>
    internal static readonly MethodInfo Load = AccessTools.Method(typeof(Container), nameof(Container.Load), Type.EmptyTypes);
    internal static readonly MethodInfo Save = AccessTools.Method(typeof(Container), nameof(Container.Save), Type.EmptyTypes);
    internal static readonly MethodInfo Changed = AccessTools.Method(typeof(Inventory), nameof(Inventory.Changed), new[] { typeof(bool), typeof(bool) });
    /// <summary>
    /// Install writes the ZDO's DataRevision here after replacing items, so the container's
    /// recorded revision matches the contents just installed.
    /// </summary>
    private static readonly FieldInfo LastRevision = AccessTools.Field(typeof(Container), "m_lastRevision");
    /// <summary>
    /// The Unity bool check returns null for both null and destroyed chests.
    /// </summary>
    internal static ZNetView View(Container chest) => chest ? chest.GetComponent<ZNetView>() : null;
    internal static ZDO Data(Container chest) => View(chest)?.GetZDO();
    /// <summary>
    /// The chest prefab's own Container component. It is null when there is no ZDO, no scene, or no
    /// matching prefab.
    /// </summary>
    internal static Container Template(ZDO z) => z == null || !ZNetScene.instance ? null : ZNetScene.instance.GetPrefab(z.GetPrefab())?.GetComponent<Container>();
    /// <summary>
    /// Passes each chest trait as a boolean to StoragePolicy.Eligible. A null or destroyed chest is
    /// never eligible.
    /// </summary>
    private static bool SharedStorage(Container chest, int prefab) => chest && StoragePolicy.Eligible(
        chest.m_privacy == Container.PrivacySetting.Public, (bool)chest.GetComponent<Piece>(), (bool)chest.GetComponent<ZNetView>(), prefab == PersonalChest,
        chest.m_rootObjectOverride || chest.m_wagon || chest.GetComponent<Vagon>() || chest.GetComponent<Ship>(),
        chest.m_autoDestroyEmpty || chest.GetComponent<TombStone>());
    /// <summary>
    /// The prefab template must qualify. If a live instance is registered, it must also qualify and
    /// have an inventory. An unloaded chest is judged by its template alone.
    /// </summary>
    internal static bool Supported(ZDO z) { if (z == null || !z.IsValid() || !SharedStorage(Template(z), z.GetPrefab())) return false; Container live = Plugin.Instance?.Registry?.Find(z.m_uid); return !live || SharedStorage(live, z.GetPrefab()) && live.GetInventory() != null; }
    internal static bool Supported(Container chest) { ZDO z = Data(chest); return z != null && SharedStorage(chest, z.GetPrefab()) && Supported(z) && chest.GetInventory() != null; }
    internal static string Encoded(ZDO z) => z.GetString(RulesKey);
    internal static Rules Read(ZDO z) => Rules.Decode(Encoded(z));
    /// <summary>
    /// When the chest has no ZDO, the lifted comparison null != 0 is true, so the chest counts as
    /// in use.
    /// </summary>
    internal static bool InUse(Container c) => c.IsInUse() || Data(c)?.GetInt(ZDOVars.s_inUse) != 0;
    /// <summary>
    /// Reloading is skipped while the chest is open locally, so the open contents are not replaced
    /// underneath the user.
    /// </summary>
    internal static void Refresh(Container c) { if (Supported(c) && !c.IsInUse()) Load.Invoke(c, null); }
    /// <summary>
    /// Replaces the chest's items in place with the parsed snapshot. If Read throws, the inventory
    /// is left untouched. A failing change listener is only logged, because the items have already
    /// been swapped.
    /// </summary>
    internal static void Install(Container c, byte[] bytes) {
        Snapshot snapshot = Snapshot.Read(bytes, c.GetInventory().GetWidth(), c.GetInventory().GetHeight());
        List<ItemDrop.ItemData> items = c.GetInventory().GetAllItems();
        Dictionary<(string Prefab, int Quality, int Variant), ItemDrop.ItemData.SharedData> local = new();
        // Items with the same (prefab, quality, variant) key overwrite each other, so the last
        // matching shared definition wins.
        foreach (ItemDrop.ItemData item in items) if (item.m_dropPrefab && item.m_shared != null) local[(item.m_dropPrefab.name, item.m_quality, item.m_variant)] = item.m_shared;
        var materialized = snapshot.Materialize(snapshot.Stock).ToList();
        // Decoded items take the chest's own SharedData where a key matches; otherwise they keep
        // the ObjectDB definition assigned by Read.
        foreach (ItemDrop.ItemData item in materialized) if (local.TryGetValue((item.m_dropPrefab.name, item.m_quality, item.m_variant), out ItemDrop.ItemData.SharedData shared)) item.m_shared = shared;
        items.Clear(); items.AddRange(materialized); LastRevision.SetValue(c, Data(c).DataRevision);
        try { Changed.Invoke(c.GetInventory(), new object[] { false, false }); } catch (Exception error) { Plugin.Instance.Error("Chest contents synchronized, but an inventory-change listener failed", error); }
    }
    internal static bool LocalAccess(Container chest) => Supported(chest) && Player.m_localPlayer && (!chest.m_checkGuardStone || PrivateArea.CheckAccess(chest.transform.position, 0, false, false));
    internal static bool Same(byte[] a, byte[] b) => a != null && b != null && a.SequenceEqual(b);
    internal static StackLimits CaptureStackLimits(Container chest, IEnumerable<int> prefabs) {
        Dictionary<int, int> local = new();
        // Keeps the smallest stack limit seen for each prefab hash, capped at 65535. For example,
        // two stacks whose limits are 100 and 50 give 50.
        if (chest) foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems()) if (item.m_dropPrefab && item.m_shared != null) { int prefab = item.m_dropPrefab.name.GetStableHashCode(), limit = Math.Min(65535, item.m_shared.m_maxStackSize); local[prefab] = local.TryGetValue(prefab, out int current) ? Math.Min(current, limit) : limit; }
        StackLimits result = new();
        // Prefabs absent from the chest fall back to the ObjectDB item definition. An unknown
        // prefab throws, so no partial result is returned.
        foreach (int prefabId in prefabs) { GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabId); ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null; if (!item) throw new InvalidDataException("An incoming item's stack definition is missing on the chest owner."); result.Add(prefabId, local.TryGetValue(prefabId, out int limit) ? limit : Math.Min(65535, item.m_itemData.m_shared.m_maxStackSize)); }
        return result;
    }
}
internal sealed class Snapshot {
    internal int Width;
    internal int Height;
    internal readonly List<Stock> Stock = new();
    private readonly Dictionary<string, ItemDrop.ItemData> templates = new();
    private readonly Dictionary<string, byte[]> records = new();

    internal static Snapshot Read(byte[] bytes, int width, int height) {
        // Accepts at most 1 MiB of data and grids of 1 to 256 per side with no more than 1024
        // slots.
        if (bytes == null || bytes.Length > 1048576 || width < 1 || height < 1 || width > 256 || height > 256 || width * height > 1024) throw new InvalidDataException("Unsupported inventory size.");
        Snapshot snapshot = new() { Width = width, Height = height };
        ZPackage package = new(bytes); int version = package.ReadInt();
        if (!ItemRecord.Supports(version)) throw new InvalidDataException($"Unsupported chest inventory format {version}; supported formats are 109 and 110. Contents were preserved.");
        int count = package.ReadUShort();
        if (count > 1024) throw new InvalidDataException("Too many item records.");
        HashSet<Vector2i> occupied = new();
        for (int index = 0; index < count; index++) {
            int start = package.GetPos(); (int prefabId, ItemDrop.ItemData item) = ItemDrop.ItemData.Load(package, (Version.Item)version);
            // Copies exactly the bytes that ItemData.Load consumed, so each item's raw record can
            // be re-emitted later.
            byte[] original = new byte[package.GetPos() - start]; Array.Copy(bytes, start, original, 0, original.Length);
            original = ItemRecord.Normalize(original, version);
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabId); ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) throw new InvalidDataException("An item is missing on the server; contents were preserved.");
            item.m_dropPrefab = prefab; item.m_shared = drop.m_itemData.m_shared;
            // Each stack must hold 1 to 65535 items and sit inside the grid. The occupied set
            // rejects a second item in the same slot.
            if (item.m_stack <= 0 || item.m_stack > 65535 || item.m_gridPos.x < 0 || item.m_gridPos.y < 0 || item.m_gridPos.x >= width || item.m_gridPos.y >= height || !occupied.Add(item.m_gridPos)) throw new InvalidDataException("Unsupported or overlapping chest slots; contents were preserved.");
            // Setting quantity 1 and slot (0,0) before hashing removes stack size and position
            // from the key. Identical items in different slots therefore share one template and
            // record.
            string fingerprint = Convert.ToBase64String(ItemRecord.Place(original, 1, 0, 0));
            // A repeated fingerprint overwrites the earlier template with an equivalent one.
            snapshot.templates[fingerprint] = item; snapshot.records[fingerprint] = original;
            snapshot.Stock.Add(new Stock { Id = prefab.name, Fingerprint = fingerprint, Quantity = item.m_stack, Limit = Math.Min(65535, item.m_shared.m_maxStackSize), X = item.m_gridPos.x, Y = item.m_gridPos.y });
        }
        // Rejects trailing bytes after the declared record count.
        if (package.GetPos() != bytes.Length) throw new InvalidDataException("Unexpected inventory data.");
        return snapshot;
    }
    /// <summary>
    /// Adds another snapshot's templates and records so stocks from both can be materialized or
    /// encoded. Existing keys are kept on conflict.
    /// </summary>
    internal void Include(Snapshot other) { foreach (var pair in other.templates) if (!templates.ContainsKey(pair.Key)) { templates.Add(pair.Key, pair.Value); records.Add(pair.Key, other.records[pair.Key]); } }
    /// <summary>
    /// Only the requested prefabs get new limits; the StackLimits indexer supplies the value.
    /// </summary>
    internal void ApplyStackLimits(StackLimits limits, ISet<int> requested) { foreach (Stock stock in Stock) { int prefab = stock.Id.GetStableHashCode(); if (requested.Contains(prefab)) stock.Limit = limits[prefab]; } }
    /// <summary>
    /// Lazy, so callers must enumerate before changing templates. A fingerprint unknown to this
    /// snapshot throws KeyNotFoundException.
    /// </summary>
    internal IEnumerable<ItemDrop.ItemData> Materialize(IEnumerable<Stock> stocks) { foreach (Stock stock in stocks) { ItemDrop.ItemData item = templates[stock.Fingerprint].Clone(); item.m_stack = stock.Quantity; item.m_gridPos = new Vector2i(stock.X, stock.Y); yield return item; } }
    internal byte[] Encode(IEnumerable<Stock> stocks) {
        Stock[] output = stocks.ToArray();
        using MemoryStream stream = new(); using BinaryWriter writer = new(stream);
        // Header mirrors what Read consumes: an int version (110), then an unsigned short record
        // count.
        writer.Write(110); writer.Write((ushort)output.Length);
        foreach (Stock stock in output) writer.Write(ItemRecord.Place(records[stock.Fingerprint], stock.Quantity, stock.X, stock.Y));
        writer.Flush(); return stream.ToArray();
    }
}
internal sealed class ChestRegistry {
    /// <summary>
    /// chests maps an identity to its live instance, cells buckets identities by grid cell, and
    /// positions remembers each identity's cell so Remove can find its bucket.
    /// </summary>
    private readonly Dictionary<ZDOID, Container> chests = new(); private readonly Dictionary<(int X, int Y), HashSet<ZDOID>> cells = new(); private readonly Dictionary<ZDOID, (int X, int Y)> positions = new();
    private ZDOMan registeredWorld; private const float CellSize = 20;
    internal Container Find(ZDOID id) => chests.TryGetValue(id, out Container c) && c ? c : null;
    /// <summary>
    /// Grid uses x and z only. For example, x = -5 and z = 45 give floor(-0.25) = -1 and
    /// floor(2.25) = 2, so cell (-1, 2).
    /// </summary>
    private static (int X, int Y) Cell(Vector3 p) => ((int)Math.Floor(p.x / CellSize), (int)Math.Floor(p.z / CellSize));
    internal void Register(Container c) {
        if (!GameState.Supported(c)) return;
        // A different ZDOMan instance means a different world session, so stale entries are
        // dropped first.
        if (!ReferenceEquals(registeredWorld, ZDOMan.instance)) { Clear(); registeredWorld = ZDOMan.instance; }
        ZDO z = GameState.Data(c); (int x, int y) = Cell(c.transform.position); chests[z.m_uid] = c; positions[z.m_uid] = (x, y);
        if (!cells.TryGetValue((x, y), out HashSet<ZDOID> bucket)) cells[(x, y)] = bucket = new HashSet<ZDOID>(); bucket.Add(z.m_uid);
        // The attached component lets OnDestroy remove this entry.
        ChestRegistration registration = c.GetComponent<ChestRegistration>(); if (!registration) registration = c.gameObject.AddComponent<ChestRegistration>();
        registration.Identity = z.m_uid; registration.Chest = c; Plugin.Instance.Network.Publish(z);
    }
    /// <summary>
    /// Ignores calls from an instance that is no longer the registered one, so a destroyed old
    /// object cannot unregister a newer chest with the same ID. Empty buckets are deleted.
    /// </summary>
    internal void Remove(ZDOID id, Container instance) { if (!chests.TryGetValue(id, out Container current) || current != instance) return; chests.Remove(id); if (positions.TryGetValue(id, out (int X, int Y) cell) && cells.TryGetValue(cell, out HashSet<ZDOID> bucket)) { bucket.Remove(id); if (bucket.Count == 0) cells.Remove(cell); } positions.Remove(id); }
    internal void Clear() { chests.Clear(); cells.Clear(); positions.Clear(); }
    /// <summary>
    /// Scans the cells covering a square around the source, then filters by true circular distance,
    /// excludes the source and requires local access. Results are ordered by distance, then by ID
    /// for ties, and capped at 256.
    /// </summary>
    internal List<ZDOID> Nearby(Container source, float range) {
        List<Container> found = new(); Vector3 p = source.transform.position;
        Vector3 offset = new(range, 0, range);
        var min = Cell(p - offset); var max = Cell(p + offset);
        for (int x = min.X; x <= max.X; x++) for (int y = min.Y; y <= max.Y; y++) if (cells.TryGetValue((x, y), out HashSet<ZDOID> bucket)) foreach (ZDOID id in bucket) { Container c = Find(id); if (c && c != source && (c.transform.position - p).sqrMagnitude <= range * range && GameState.LocalAccess(c)) found.Add(c); }
        return found.OrderBy(c => (c.transform.position - p).sqrMagnitude).ThenBy(c => GameState.Data(c).m_uid.UserID).ThenBy(c => GameState.Data(c).m_uid.ID).Take(256).Select(c => GameState.Data(c).m_uid).ToList();
    }
}
/// <summary>
/// Identity and Chest are set by Register. The null-conditional calls allow destruction after the
/// plugin or registry is gone.
/// </summary>
public sealed class ChestRegistration : MonoBehaviour { internal ZDOID Identity; internal Container Chest; void OnDestroy() => Plugin.Instance?.Registry?.Remove(Identity, Chest); }
