/*
 * Hosted tests of the chest rules window, opened from a button on the container view. Each test
 * teaches the chest at 2, opens the window and reads its rows, texts and controls by their
 * transform paths; edits are written to the chest's stored rules, a stale edit is refused, and the
 * window closes on Escape or when the player walks away.
 */
using System.Collections.Generic;
using System.Linq;
using HearthSort.Core;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace HearthSort.Tests;

public class WindowTests : Host
{
    private readonly Container chest;
    public WindowTests() => chest = Chest(2);

    /// <summary>Teaches the chest, opens it and clicks "Chest rules".</summary>
    private Transform OpenWindow(params string[] items)
    {
        foreach (var item in items) Teach(chest, item);
        Open(chest);
        Gui.m_container.Find("HearthSort Chest Rules").GetComponent<Button>().onClick.Invoke();
        return GUIManager.CustomGUIFront.transform.Find("Hearth Sort Chest Rules");
    }

    private static List<Transform> Children(Transform t) => Enumerable.Range(0, t.childCount).Select(t.GetChild).ToList();
    private static Transform Rows(Transform panel) => panel.Find("Inset border").Find("Viewport").Find("Rows");
    /// <summary>
    /// Rows whose game object is inactive are left out; each shown row is returned as its child
    /// transforms.
    /// </summary>
    private static List<List<Transform>> Shown(Transform panel) => Children(Rows(panel)).Where(r => r.gameObject.activeSelf).Select(Children).ToList();
    private static string[] Texts(List<Transform> row) => row.Select(p => p.GetComponent<Text>()).Where(t => t).Select(t => t.text).ToArray();
    /// <summary>
    /// Returns the first child of the row carrying a T, so each row is read as one Toggle and one
    /// Button.
    /// </summary>
    private static T Part<T>(List<Transform> row) => row.Select(p => p.GetComponent<T>()).First(c => c != null);
    /// <summary>
    /// The status is the last direct child of the panel with a Text.
    /// </summary>
    private static string Status(Transform panel) => Children(panel).Select(c => c.GetComponent<Text>()).Where(t => t).Last().text;

    [Fact]
    public void TheWindowListsLearnedItemsEditsTheRulesAndEscapeClosesOnlyIt()
    {
        var panel = OpenWindow("Wood", "Stone", "Resin");
        Assert.Contains(Children(panel), c => c.GetComponent<Text>() is { text: "Chest" });
        // Rows are sorted by name whatever the teaching order.
        Assert.Equal(new[] { "Resin", "Stone", "Wood" }, Shown(panel).Select(r => Texts(r)[0]));
        Assert.All(Shown(panel), r => Assert.Equal("Accepting", Texts(r)[1]));

        Part<Toggle>(Shown(panel)[1]).isOn = false;
        Assert.Equal("Paused", Texts(Shown(panel)[1])[1]);
        Part<Button>(Shown(panel)[0]).onClick.Invoke();
        // After Resin is forgotten, the panel's first Toggle is set on; the stored rules then show
        // Distributor true alongside Stone paused and Wood accepting.
        panel.gameObject.GetComponentInChildren<Toggle>().isOn = true;
        Assert.Equal(2, Shown(panel).Count);

        // Escape closes only the rules window, leaving the inventory open; F8 opens it again.
        World.Press(KeyCode.Escape); World.Frame();
        Assert.False(panel);
        Assert.True(InventoryGui.IsVisible());
        var rules = RulesOf(chest);
        Assert.True(rules.Distributor);
        Assert.Equal(new Dictionary<string, bool> { ["Stone"] = false, ["Wood"] = true }, rules.Items);

        World.Press(KeyCode.F8); World.Frame();
        Assert.True(GUIManager.CustomGUIFront.transform.Find("Hearth Sort Chest Rules"));
    }

    [Fact]
    public void AnEditOnRulesThatChangedMeanwhileIsRefused()
    {
        var panel = OpenWindow("Stone");
        var newer = RulesOf(chest); newer.Teach("Wood"); Store(chest, newer);
        Part<Toggle>(Shown(panel)[0]).isOn = false;
        // The chest's rules gained Wood after the window read them, so the toggle is refused and
        // the stored text stays exactly the newer rules.
        Assert.Equal("Rules changed. Please try again.", Status(panel));
        Assert.Equal(newer.Encode(), Data(chest).GetString(RulesKey));
    }

    [Fact]
    public void TheWindowClosesWhenThePlayerWalksAway()
    {
        var panel = OpenWindow("Stone");
        World.Frame();
        Assert.True(panel);
        // Moving the player to x 8, six units from the chest, closes the window on the next frame.
        Player.m_localPlayer.transform.position = new Vector3(8, 0, 0);
        World.Frame();
        Assert.False(panel);
    }

    [Fact]
    public void MovesGoBetweenRowsAndForgettingTheLastItemShowsTheEmptyText()
    {
        var panel = OpenWindow("Stone", "Wood");
        var rows = Shown(panel);
        void Move(MoveDirection direction) => EventSystem.current.currentSelectedGameObject.GetComponent<IMoveHandler>().OnMove(new AxisEventData { moveDir = direction });
        EventSystem.current.SetSelectedGameObject(Part<Toggle>(rows[0]).gameObject);
        // Down moves between toggles of adjacent rows, Right to the same row's button, and Up to
        // the button above.
        Move(MoveDirection.Down);
        Assert.Same(Part<Toggle>(rows[1]).gameObject, EventSystem.current.currentSelectedGameObject);
        Move(MoveDirection.Right);
        Assert.Same(Part<Button>(rows[1]).gameObject, EventSystem.current.currentSelectedGameObject);
        Move(MoveDirection.Up);
        Assert.Same(Part<Button>(rows[0]).gameObject, EventSystem.current.currentSelectedGameObject);

        // Each forget removes the top row, so clicking row 0 twice clears both and the empty-text
        // line appears.
        Part<Button>(Shown(panel)[0]).onClick.Invoke();
        Part<Button>(Shown(panel)[0]).onClick.Invoke();
        Assert.Empty(Shown(panel));
        var empty = Children(panel.Find("Inset border").Find("Viewport")).Select(c => c.GetComponent<Text>()).First(t => t);
        Assert.True(empty.gameObject.activeSelf);
        Assert.StartsWith("No items learned yet.", empty.text);
    }
}
