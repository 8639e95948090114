// Stand-in for the game that hosts HearthSort: chests, inventories, items, the inventory screen,
// the player, building pieces and wards, written from HearthSort's calls. Methods that the plug-in
// patches are never inlined, so the patches see every call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public static class Version { public enum Item { } }

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public sealed class ItemData
    {
        private static readonly Sprite Placeholder = new() { name = "item icon" };
        public GameObject m_dropPrefab;
        public SharedData m_shared = new();
        public int m_stack = 1, m_quality = 1, m_variant;
        public float m_durability = 100;
        public Vector2i m_gridPos;
        public ItemData Clone() => (ItemData)MemberwiseClone();
        /// <summary>
        /// One shared placeholder sprite for every item; the game returns the item's own icon for
        /// its variant.
        /// </summary>
        public Sprite GetIcon() => Placeholder;

        public sealed class SharedData { public string m_name = ""; public int m_maxStackSize = 1; }

        /// <summary>
        /// One item record: prefab hash, x, y, quality, flags (4: a variant follows, 8: a stack
        /// follows, else the stack is 1), durability and a state byte that the stand-in keeps nothing of.
        /// </summary>
        public static (int, ItemData) Load(ZPackage pkg, Version.Item version)
        {
            var item = new ItemData(); int prefab = pkg.ReadInt();
            item.m_gridPos = new Vector2i(pkg.ReadByte(), pkg.ReadByte()); item.m_quality = pkg.ReadByte(); int flags = pkg.ReadByte();
            if ((flags & 4) != 0) item.m_variant = pkg.ReadUShort();
            item.m_stack = (flags & 8) != 0 ? pkg.ReadUShort() : 1;
            item.m_durability = pkg.ReadSingle(); pkg.ReadByte();
            return (prefab, item);
        }

        internal void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab.name.GetStableHashCode()); pkg.Write((byte)m_gridPos.x); pkg.Write((byte)m_gridPos.y); pkg.Write((byte)m_quality);
            pkg.Write((byte)((m_variant != 0 ? 4 : 0) | (m_stack != 1 ? 8 : 0)));
            if (m_variant != 0) pkg.Write((ushort)m_variant);
            if (m_stack != 1) pkg.Write((ushort)m_stack);
            pkg.Write(m_durability); pkg.Write((byte)0);
        }
    }
}

public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly int m_width, m_height;
    public Action m_onChanged;
    public Inventory(string name, Sprite bkg, int w, int h) { m_width = w; m_height = h; }
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    /// <summary>The flags are the game's; the stand-in calls its change listeners either way.</summary>
    public void Changed(bool reordered, bool loading) => m_onChanged?.Invoke();
    public bool AddItem(ItemDrop.ItemData item) => MoveItem(null, item) == item.m_stack;

    /// <summary>
    /// Tops up stacks of the same item and quality, then fills free slots; whatever does not fit
    /// stays where it was. Returns the count moved.
    /// </summary>
    public int MoveItem(Inventory from, ItemDrop.ItemData item)
    {
        int moved = 0, max = item.m_shared.m_maxStackSize;
        foreach (var slot in m_inventory.Where(i => i.m_dropPrefab == item.m_dropPrefab && i.m_quality == item.m_quality && i.m_variant == item.m_variant))
        { int n = Math.Min(item.m_stack - moved, max - slot.m_stack); if (n > 0) { slot.m_stack += n; moved += n; } }
        for (int index = 0; moved < item.m_stack && index < m_width * m_height; index++)
        {
            var pos = new Vector2i(index % m_width, index / m_width);
            if (m_inventory.Any(i => i.m_gridPos.Equals(pos))) continue;
            var copy = item.Clone(); copy.m_stack = Math.Min(item.m_stack - moved, max); copy.m_gridPos = pos; m_inventory.Add(copy); moved += copy.m_stack;
        }
        if (from != null)
        {
            item.m_stack -= moved;
            if (item.m_stack == 0) from.m_inventory.Remove(item);
            if (moved > 0) from.Changed(false, false);
        }
        if (moved > 0) Changed(false, false);
        return moved;
    }

    /// <summary>Moves every stack of an item that this inventory already holds.</summary>
    public void StackAll(Inventory from) { foreach (var item in from.m_inventory.ToArray()) if (m_inventory.Any(i => i.m_dropPrefab == item.m_dropPrefab)) MoveItem(from, item); }

    /// <summary>Format 110, the count, then the item records.</summary>
    public void Save(ZPackage pkg) { pkg.Write(110); pkg.Write((ushort)m_inventory.Count); foreach (var item in m_inventory) item.Save(pkg); }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int version = pkg.ReadInt();
        if (version != 109 && version != 110) throw new InvalidDataException("Unknown inventory format " + version);
        for (int i = pkg.ReadUShort(); i > 0; i--)
        {
            var (hash, item) = ItemDrop.ItemData.Load(pkg, (Version.Item)version);
            var prefab = ObjectDB.instance.GetItemPrefab(hash);
            if (!prefab) continue;
            item.m_dropPrefab = prefab; item.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared; m_inventory.Add(item);
        }
    }
}

public sealed class ObjectDB
{
    public static ObjectDB instance { get; internal set; }
    public static implicit operator bool(ObjectDB db) => db != null;
    public List<GameObject> m_items = new();
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i.name.GetStableHashCode() == hash);
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public sealed class Localization
{
    private readonly Dictionary<string, string> tokens;
    internal Localization(Dictionary<string, string> tokens) => this.tokens = tokens;
    public static Localization instance { get; internal set; }
    /// <summary>Replaces each $token that the table knows.</summary>
    public string Localize(string text) => Regex.Replace(text, @"\$\w+", m => tokens.TryGetValue(m.Value, out var word) ? word : m.Value);
}

public static class MessageHud { public enum MessageType { TopLeft, Center } }

/// <summary>No gamepad is attached to the host, so no gamepad button is ever down.</summary>
public static class ZInput { public static bool GetButtonDown(string name) => false; }

public sealed class UITooltip : MonoBehaviour { public GameObject m_tooltipPrefab; public string m_topic = "", m_text = ""; }
public sealed class Piece : MonoBehaviour { }
public sealed class Vagon : MonoBehaviour { }
public sealed class Ship : MonoBehaviour { }
public sealed class TombStone : MonoBehaviour { }
public sealed class HitData { public float m_damage; }

public class Character : MonoBehaviour
{
    public float m_health = 100;
    public bool IsDead() => m_health <= 0;
}

public class Humanoid : Character
{
    protected Inventory m_inventory;
    public Inventory GetInventory() => m_inventory;
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    private ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); m_inventory = new Inventory("Inventory", null, 8, 4); }
    /// <summary>Keeps the character's world data at the player's position, as the game's sync does.</summary>
    private void Update() => m_nview.GetZDO().SetPosition(transform.position);
    public long GetPlayerID() => m_nview.GetZDO().GetLong(ZDOVars.s_playerID);
    /// <summary>
    /// Prints the localized text to standard output and ignores amount and icon; in the game the
    /// message is shown on the HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => Console.WriteLine("[Message] " + Localization.instance.Localize(msg));
}

public sealed class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new();
    public float m_radius = 10;
    private ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); m_allAreas.Add(this); }
    private void OnDestroy() => m_allAreas.Remove(this);

    /// <summary>False inside an enabled ward whose creator and permitted players leave out the local player.</summary>
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck) => m_allAreas.All(a => !a.Inside(point, radius) || a.HasAccess(Player.m_localPlayer.GetPlayerID()));
    /// <summary>
    /// CheckAccess above ignores flash and wardCheck; in the game a true flash makes a ward that
    /// denies access flash.
    /// </summary>
    private bool Inside(Vector3 point, float radius)
    {
        var z = m_nview.GetZDO(); var delta = z.GetPosition() - point; delta.y = 0;
        return z.GetBool(ZDOVars.s_enabled) && delta.sqrMagnitude < (m_radius + radius) * (m_radius + radius);
    }
    private bool HasAccess(long player)
    {
        var z = m_nview.GetZDO();
        return z.GetLong(ZDOVars.s_creator) == player || Enumerable.Range(0, z.GetInt(ZDOVars.s_permitted)).Any(i => z.GetLong("pu_id" + i) == player);
    }
}

public sealed class WearNTear : MonoBehaviour
{
    public float m_health = 100;
    private ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); m_nview.Register<HitData>(nameof(RPC_Damage), RPC_Damage); m_nview.Register(nameof(RPC_Remove), RPC_Remove); }
    /// <summary>Asks the piece's owner to take the hit.</summary>
    public void Damage(HitData hit) => m_nview.InvokeRPC(nameof(RPC_Damage), hit);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit) { if (m_nview.IsOwner()) ApplyDamage(hit.m_damage); }
    /// <summary>Lowers the health, and destroys the piece at 0; returns whether damage was applied.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage) { if (damage <= 0) return false; m_health -= damage; if (m_health <= 0) Remove(); return true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Remove(long sender) { if (m_nview.IsOwner()) Remove(); }
    private void Remove() { GetComponent<Container>()?.OnDestroyed(); ZNetScene.instance.Destroy(gameObject); }
}

public sealed class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone, m_autoDestroyEmpty;
    public ZNetView m_rootObjectOverride;
    public Vagon m_wagon;
    private uint m_lastRevision;
    private bool m_inUse;
    private ZNetView m_nview;
    private Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height); m_inventory.m_onChanged = () => Save();
        m_nview.Register<long>(nameof(RPC_RequestOpen), RPC_RequestOpen); m_nview.Register<bool>(nameof(RPC_OpenResponse), RPC_OpenResponse);
        m_nview.Register<long>(nameof(RPC_RequestStack), RPC_RequestStack); m_nview.Register<bool>(nameof(RPC_StackResponse), RPC_StackResponse);
        m_nview.Register<long>(nameof(RPC_RequestTakeAll), RPC_RequestTakeAll); m_nview.Register<bool>(nameof(RPC_TakeAllResponse), RPC_TakeAllResponse);
        Load();
    }

    /// <summary>Reloads when the world data moved on and nobody here has the chest open.</summary>
    private void Update() { if (m_nview.GetZDO().DataRevision != m_lastRevision && !IsInUse()) Load(); }
    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview.IsOwner();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) { m_inUse = inUse; m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0); }

    /// <summary>Reads the saved items unless they are the revision already loaded.</summary>
    public bool Load()
    {
        var z = m_nview.GetZDO();
        if (z.DataRevision == m_lastRevision) return false;
        m_lastRevision = z.DataRevision;
        if (z.GetByteArray(ZDOVars.s_items) is { } items) m_inventory.Load(new ZPackage(items)); else m_inventory.GetAllItems().Clear();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save() { var z = m_nview.GetZDO(); var pkg = new ZPackage(); m_inventory.Save(pkg); z.Set(ZDOVars.s_items, pkg.GetArray()); m_lastRevision = z.DataRevision; }

    /// <summary>
    /// Asks to open without checking m_privacy or m_checkGuardStone; the game's Interact refuses a
    /// private chest to other players and, with the guard-stone flag set, a chest inside a ward the
    /// player may not use.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        m_nview.InvokeRPC(nameof(RPC_RequestOpen), ((Player)character).GetPlayerID());
        return true;
    }

    /// <summary>The owner refuses while the chest is in use; else the requester takes ownership.</summary>
    private void Answer(long uid, string response)
    {
        bool granted = !IsInUse();
        if (granted) m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, response, granted);
    }
    private static bool Granted(bool granted)
    {
        if (!granted && Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
        return granted && Player.m_localPlayer;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOpen(long uid, long playerID) => Answer(uid, nameof(RPC_OpenResponse));
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_OpenResponse(long uid, bool granted) { if (Granted(granted)) InventoryGui.instance.Show(this); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestStack(long uid, long playerID) => Answer(uid, nameof(RPC_StackResponse));
    /// <summary>A quick-stack onto the closed chest: the player's stacks of items that it already holds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_StackResponse(long uid, bool granted) { if (Granted(granted)) m_inventory.StackAll(Player.m_localPlayer.GetInventory()); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestTakeAll(long uid, long playerID) => Answer(uid, nameof(RPC_TakeAllResponse));
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_TakeAllResponse(long uid, bool granted) { if (Granted(granted)) foreach (var item in m_inventory.GetAllItems().ToArray()) Player.m_localPlayer.GetInventory().MoveItem(m_inventory, item); }

    /// <summary>True for an empty chest.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => m_inventory.NrOfItems() == 0;
    /// <summary>The game drops the contents on the ground; the stand-in has no ground, so they go with the chest.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed() => m_inventory.GetAllItems().Clear();
}

public sealed class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_container;
    public Button m_craftButton;
    private Button m_takeAllButton;
    private Container m_currentContainer;
    private bool m_visible;

    /// <summary>Builds the chest panel with its Take All button and the craft button's tooltip.</summary>
    private void Awake()
    {
        instance = this;
        m_container = new GameObject("Container", typeof(RectTransform)).GetComponent<RectTransform>(); m_container.SetParent(transform, false);
        m_takeAllButton = AddButton("TakeAll", "Take all", m_container); m_craftButton = AddButton("Craft", "Craft", transform);
        var tooltip = new GameObject("Tooltip"); tooltip.SetActive(false); tooltip.transform.SetParent(transform);
        m_craftButton.gameObject.AddComponent<UITooltip>().m_tooltipPrefab = tooltip;
    }
    private static Button AddButton(string name, string label, Transform parent)
    {
        var o = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button)); o.transform.SetParent(parent, false);
        var text = new GameObject("Text", typeof(RectTransform), typeof(Text)); text.transform.SetParent(o.transform, false); text.GetComponent<Text>().text = label;
        var button = o.GetComponent<Button>(); button.image = o.GetComponent<Image>(); return button;
    }

    public static bool IsVisible() => instance && instance.m_visible;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container) { m_visible = true; m_currentContainer = container; container.SetInUse(true); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() { CloseContainer(); m_visible = false; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseContainer() { if (m_currentContainer) m_currentContainer.SetInUse(false); m_currentContainer = null; }

    /// <summary>Moves a stack between the player's inventory and the open chest.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(ItemDrop.ItemData item)
    {
        if (!m_currentContainer) return;
        Inventory player = Player.m_localPlayer.GetInventory(), chest = m_currentContainer.GetInventory();
        if (player.GetAllItems().Contains(item)) chest.MoveItem(player, item); else if (chest.GetAllItems().Contains(item)) player.MoveItem(chest, item);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStackAll() { if (m_currentContainer) m_currentContainer.GetInventory().StackAll(Player.m_localPlayer.GetInventory()); }
    /// <summary>Escape hides the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { if (m_visible && Input.GetKeyDown(KeyCode.Escape)) Hide(); }
}
