// The start: does the host's part. It starts the stand-in's hosted world, adds the plug-in as the
// BepInEx loader does, runs frames, and acts as the player would, printing what happens.
using System;
using System.Collections.Generic;
using System.Linq;
using HearthSort;
using HearthSort.Core;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

World.Start();
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
World.Run(0.5f);

var player = Player.m_localPlayer; var pack = player.GetInventory(); var gui = InventoryGui.instance;
var names = new Dictionary<Container, string>();
Container Chest(string name, float x, float z) { var c = World.Build("piece_chest_wood", new Vector3(x, 0, z)).GetComponent<Container>(); names[c] = name; return c; }
// Sums stacks per prefab name, so Stone stacks of 50 and 10 print as Stone x60; a chest with no
// items gives an empty join and prints empty.
string Contents(Container c) => string.Join(", ", c.GetInventory().GetAllItems().GroupBy(i => i.m_dropPrefab.name).Select(g => g.Key + " x" + g.Sum(i => i.m_stack))) is { Length: > 0 } s ? s : "empty";
void Open(Container c) { c.Interact(player, false, false); World.Frame(); }
// Throws when no stack of that prefab is carried, so each step adds the item before selecting it.
ItemDrop.ItemData Carried(string item) => pack.GetAllItems().First(i => i.m_dropPrefab.name == item);

var stone = Chest("Stone chest", 3, 0); var wood = Chest("Wood chest", 0, 3); var empty = Chest("Empty chest", -3, 0);
var far = Chest("Far chest", 30, 0); var hub = Chest("Distributor", 0, -2);
World.Run(0.2f);

Console.WriteLine("\n== Learning: items put into chests teach them");
pack.AddItem(World.Item("Stone", 5)); Open(stone); gui.OnSelectedItem(Carried("Stone")); gui.Hide();
pack.AddItem(World.Item("Wood", 5)); Open(wood); gui.OnSelectedItem(Carried("Wood")); gui.Hide();
// StackAll moves only items the chest already holds, so the far chest gets one Stone first and the
// 4 carried Stone follow it.
far.GetInventory().AddItem(World.Item("Stone", 1)); pack.AddItem(World.Item("Stone", 4)); Open(far); gui.OnStackAll(); gui.Hide();
hub.GetInventory().AddItem(World.Item("Resin", 10)); pack.AddItem(World.Item("Resin", 5));
// Answer grants this because the hub is not open; RPC_StackResponse then moves the 5 carried Resin
// onto the hub's 10, as Resin is the only item both hold.
hub.GetComponent<ZNetView>().InvokeRPC("RPC_RequestStack", player.GetPlayerID()); // quick-stack onto the closed chest
pack.AddItem(World.Item("Stone", 2)); pack.AddItem(World.Item("Wood", 2)); Open(hub); gui.OnSelectedItem(Carried("Stone")); gui.OnSelectedItem(Carried("Wood"));
World.Frame();
foreach (var (chest, name) in names) Console.WriteLine($"{name} learned: {string.Join(", ", RulesOf(chest).Items.Keys)}");

Console.WriteLine("\n== Chest rules window on the open distributor-to-be");
gui.m_container.Find("HearthSort Chest Rules").GetComponent<Button>().onClick.Invoke();
var panel = GUIManager.CustomGUIFront.transform.Find("Hearth Sort Chest Rules");
foreach (var row in Rows()) Console.WriteLine($"  {row.Name}: {row.State}");
Rows().First(r => r.Name == "Wood").Accept.isOn = false;
Rows().First(r => r.Name == "Resin").Forget.onClick.Invoke();
panel.gameObject.GetComponentInChildren<Toggle>().isOn = true;
World.Press(KeyCode.Escape); World.Frame();
var rules = RulesOf(hub);
// The bool cast uses Unity's check, which is false once the window's object is destroyed.
Console.WriteLine($"After Escape: window open = {(bool)panel}, inventory open = {InventoryGui.IsVisible()}");
Console.WriteLine($"Distributor rules: distributor = {rules.Distributor}; {string.Join(", ", rules.Items.Select(p => p.Key + (p.Value ? " accepting" : " paused")))}");

Console.WriteLine("\n== Sorting: the player closes the distributor");
pack.AddItem(World.Item("Stone", 60)); pack.AddItem(World.Item("Wood", 30));
// Carried returns the first Stone stack still carried, so two calls move up to two stacks.
gui.OnSelectedItem(Carried("Stone")); gui.OnSelectedItem(Carried("Stone")); gui.OnSelectedItem(Carried("Wood"));
foreach (var (chest, name) in names) Console.WriteLine($"  before  {name}: {Contents(chest)}");
gui.Hide();
// Runs frames until the Stone chest's world data holds any hearthsort.lastTransfer value, at most
// 200 frames.
for (int i = 0; i < 200 && Data(stone).GetString("hearthsort.lastTransfer") == ""; i++) World.Frame();
Console.WriteLine("During the transfer the player tries to open the Stone chest:");
// While the chest counts as in use, Answer refuses and the player gets the in-use message instead
// of the inventory.
stone.Interact(player, false, false);
World.Run(3);
foreach (var (chest, name) in names) Console.WriteLine($"  after   {name}: {Contents(chest)}");
Open(stone);
Console.WriteLine($"After the transfer the Stone chest opens: {stone.IsInUse() && InventoryGui.IsVisible()}");

// Yields each active row of the window; in a row the first Text is the name, the last is the
// state, and the first Toggle and Button are its controls, with First throwing if one is missing.
IEnumerable<(string Name, string State, Toggle Accept, Button Forget)> Rows()
{
    var rows = panel.Find("Inset border").Find("Viewport").Find("Rows");
    foreach (var row in Enumerable.Range(0, rows.childCount).Select(rows.GetChild).Where(r => r.gameObject.activeSelf))
    {
        var parts = Enumerable.Range(0, row.childCount).Select(row.GetChild).ToList();
        var texts = parts.Select(p => p.GetComponent<Text>()).Where(t => t).ToList();
        yield return (texts.First().text, texts.Last().text, parts.Select(p => p.GetComponent<Toggle>()).First(t => t), parts.Select(p => p.GetComponent<Button>()).First(b => b));
    }
}

static ZDO Data(Container c) => c.GetComponent<ZNetView>().GetZDO();
static Rules RulesOf(Container c) => Rules.Decode(Data(c).GetString("hearthsort.rules.v1"));
