// The host's own part, not a call of any engine or game API: it starts the hosted world with its
// content, builds pieces, makes items, presses keys and runs the stand-in's frame loop.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;

public static class World
{
    public const long PlayerID = 7001;

    /// <summary>
    /// Ends any earlier world, then starts a hosted one: prefabs under an inactive root, the game's
    /// managers, the inventory screen, the event system, the canvas and the local player at origin.
    /// </summary>
    public static void Start()
    {
        foreach (var root in GameObject.all.Where(o => o.transform.parent == null).ToArray()) Object.Destroy(root);
        Input.pressed.Clear();
        ZNet.instance = new ZNet(); ZDOMan.instance = new ZDOMan(); ZRoutedRpc.instance = new ZRoutedRpc(); ZoneSystem.instance = new ZoneSystem();
        Localization.instance = new Localization(new Dictionary<string, string>
        {
            ["$piece_chest_wood"] = "Chest", ["$piece_chest_private"] = "Personal chest", ["$item_stone"] = "Stone",
            ["$item_wood"] = "Wood", ["$item_resin"] = "Resin", ["$msg_inuse"] = "This chest is in use.",
        });
        var prefabs = new GameObject("Prefabs"); prefabs.SetActive(false);
        GameObject Prefab(string name, params System.Type[] types)
        {
            var o = new GameObject(name); o.transform.SetParent(prefabs.transform);
            foreach (var type in types) o.AddComponent(type);
            return o;
        }
        GameObject Chest(string name, int width, int height)
        {
            var o = Prefab(name, typeof(ZNetView), typeof(Piece), typeof(Container), typeof(WearNTear));
            var chest = o.GetComponent<Container>(); chest.m_name = "$" + name; chest.m_width = width; chest.m_height = height; chest.m_checkGuardStone = true;
            return o;
        }
        GameObject Item(string name, int maxStack)
        {
            var o = Prefab(name, typeof(ItemDrop)); var data = o.GetComponent<ItemDrop>().m_itemData;
            data.m_shared.m_name = "$item_" + name.ToLowerInvariant(); data.m_shared.m_maxStackSize = maxStack; data.m_dropPrefab = o;
            return o;
        }
        var ward = Prefab("guard_stone", typeof(ZNetView), typeof(Piece), typeof(PrivateArea));
        ZNetScene.instance = new ZNetScene { m_prefabs = { Chest("piece_chest_wood", 5, 2), Chest("piece_chest_private", 3, 2), ward, Prefab("Player", typeof(ZNetView), typeof(Player)) } };
        ObjectDB.instance = new ObjectDB { m_items = { Item("Stone", 50), Item("Wood", 50), Item("Resin", 100) } };

        GUIManager.CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
        var canvas = GUIManager.CustomGUIFront.GetComponent<RectTransform>(); canvas.anchorMin = canvas.anchorMax = Vector2.zero; canvas.sizeDelta = new Vector2(1920, 1080);
        EventSystem.current = new GameObject("EventSystem", typeof(EventSystem)).GetComponent<EventSystem>();
        new GameObject("InventoryGui", typeof(RectTransform), typeof(InventoryGui)).transform.SetParent(canvas, false);
        Player.m_localPlayer = Build("Player", Vector3.zero).GetComponent<Player>();
        Player.m_localPlayer.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_playerID, PlayerID);
    }

    /// <summary>Places a piece made from a prefab, with its world data at that position.</summary>
    public static GameObject Build(string prefab, Vector3 position)
    {
        ZNetView.s_initZDO = ZDOMan.instance.CreateNewZDO(position, prefab.GetStableHashCode());
        return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab.GetStableHashCode()));
    }

    public static ItemDrop.ItemData Item(string name, int stack, int quality = 1)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(name);
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_stack = stack; item.m_quality = quality;
        return item;
    }

    /// <summary>The key counts as pressed during the next frame.</summary>
    public static void Press(KeyCode key) => Input.pressed.Add(key);

    /// <summary>
    /// One frame: advances the frame count and the clock, calls Update on every live, enabled
    /// MonoBehaviour of an active object, then forgets the keys pressed for that frame.
    /// </summary>
    public static void Frame(float seconds = 0.02f)
    {
        Time.frameCount++; Time.unscaledTime += seconds;
        MonoBehaviour.live.RemoveAll(b => !b);
        foreach (var behaviour in MonoBehaviour.live.ToArray())
            if (behaviour && behaviour.awake && behaviour.enabled && behaviour.gameObject.activeInHierarchy) behaviour.Call("Update");
        Input.pressed.Clear();
    }

    public static void Run(float seconds) { for (float t = 0; t < seconds; t += 0.02f) Frame(); }
}
