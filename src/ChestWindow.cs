/*
 * Builds and runs a modal window for editing one chest's learned-item rules. Observe attaches a
 * "Chest rules" button to the inventory's container panel, and Open (by that button or F8) builds
 * the panel. Update closes the panel when the chest or player state no longer allows editing, and
 * re-reads the stored rules every quarter second. The rules are read from the chest's stored data
 * as an encoded string and decoded into `ordered`, a sorted list of item ids. Only eight pooled
 * rows are drawn, and Render moves them to whichever rows the scroll position shows. Each change
 * goes through Edit, which refuses to write if the stored string no longer matches the last one
 * read.
 */
using System; using System.Collections.Generic; using System.Linq; using Core = HearthSort.Core; using HarmonyLib; using Jotunn.Managers; using UnityEngine; using UnityEngine.EventSystems; using UnityEngine.UI;

namespace HearthSort;

internal sealed class ChestWindow
{
    const float Width = 720, Height = 680;
    /// <summary>
    /// `encoded` is the last stored string that decoded successfully. Read compares against it to
    /// skip redundant work, and Edit compares against it to detect changes made by anyone else.
    /// `binding` is true while code sets toggles, so their change listeners don't treat the update
    /// as a user edit.
    /// </summary>
    Container observed, target; GameObject panel, openButton, backdrop, tooltipPrefab; Text count, status, empty, modeHint; Image modeAccent; Toggle distributor; ScrollRect scroll; RectTransform content; Core.Rules rules; string encoded; bool binding, blocked; float nextRefresh;
    readonly List<Row> pool = new List<Row>(); readonly List<string> ordered = new List<string>(); internal int EscapeFrame = -1;

    /// <summary>
    /// Any open panel and the old button are removed first, so at most one button exists at a time.
    /// A null chest just clears the state.
    /// </summary>
    internal void Observe(Container chest) { Close(); observed = chest; if (openButton) UnityEngine.Object.Destroy(openButton); openButton = null; if (GameState.Supported(chest) && GUIManager.CustomGUIFront && InventoryGui.instance) { Plugin.Instance.Registry.Register(chest);
    // The button is cloned from the inventory's private take-all button, read by reflection, so it
    // matches the game's style. The tooltip prefab comes from the craft button, with the take-all
    // button as a fallback.
    var source = AccessTools.Field(typeof(InventoryGui), "m_takeAllButton").GetValue(InventoryGui.instance) as Button; if (!source) return; var reference = InventoryGui.instance.m_craftButton; tooltipPrefab = reference ? reference.GetComponent<UITooltip>()?.m_tooltipPrefab : null; if (!tooltipPrefab) tooltipPrefab = source.GetComponent<UITooltip>()?.m_tooltipPrefab;
    openButton = UnityEngine.Object.Instantiate(source.gameObject, InventoryGui.instance.m_container, false); openButton.name = "HearthSort Chest Rules";
    // A fresh click event replaces the listeners copied from the take-all button, so a click only
    // opens this window.
    var control = openButton.GetComponent<Button>(); control.onClick = new Button.ButtonClickedEvent(); control.onClick.AddListener(Open); control.interactable = true;
    // With both anchors at (1,1) and pivot (0,1), the button's top-left corner sits 10 units right
    // of and 10 units below the container panel's top-right corner.
    var position = openButton.GetComponent<RectTransform>(); position.anchorMax = position.anchorMin = Vector2.one; position.pivot = new Vector2(0,1); position.anchoredPosition = new Vector2(10,-10); position.sizeDelta = new Vector2(140,36);
    var text = openButton.GetComponentInChildren<Text>(true); if (text) { text.text = "Chest rules"; text.supportRichText = false; } var pro = openButton.GetComponentInChildren<TMPro.TMP_Text>(true); if (pro) pro.text = "Chest rules";
    Tooltip(openButton, "Manage this chest's learned items."); openButton.SetActive(true); } }

    /// <summary>
    /// Open proceeds only while this chest is still the inventory's current container and the local
    /// player may edit it. It then rebuilds the window from scratch.
    /// </summary>
    void Open() { if (!observed || Patches.Current(InventoryGui.instance) != observed || !Editable(observed) || !GUIManager.CustomGUIFront) return; Close(); target = observed; target.SetInUse(true);
    // A full-screen, half-transparent image that catches raycasts, so clicks don't reach the UI
    // behind the panel.
    backdrop = new GameObject("Hearth Sort modal backdrop", typeof(RectTransform), typeof(Image)); var backdropRect = backdrop.GetComponent<RectTransform>(); backdropRect.SetParent(GUIManager.CustomGUIFront.transform, false); backdropRect.anchorMin = Vector2.zero; backdropRect.anchorMax = Vector2.one; backdropRect.offsetMin = backdropRect.offsetMax = Vector2.zero;
    var shade = backdrop.GetComponent<Image>(); shade.color = new Color(0,0,0,.25f); shade.raycastTarget = true;
    panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform, new Vector2(.5f,.5f), new Vector2(.5f,.5f), Vector2.zero, Width, Height, false); panel.name = "Hearth Sort Chest Rules";
    Surface(panel.transform, "Reading tint", 12, 12, Width - 24, Height - 24, new Color(.10f,.08f,.055f,.48f));
    Label(panel.transform, "Chest rules", 32,25,470,42,30, Ink, true); MakeButton(panel.transform, "Close", 600,30,88, Close);
    Label(panel.transform, Localization.instance.Localize(target.m_name), 34,70,580,28,18, Gold);
    Surface(panel.transform, "Header divider", 34, 106, Width - 68, 1, new Color(Gold.r, Gold.g, Gold.b, .22f));
    Surface(panel.transform, "Header accent", 34, 105, 72, 2, new Color(Gold.r, Gold.g, Gold.b, .70f));
    Surface(panel.transform, "Chest mode inset", 32,120,Width-64,78, new Color(.035f,.030f,.022f,.45f));
    modeAccent = Surface(panel.transform, "Chest mode accent", 32,120,3,78, Muted);
    distributor = MakeToggle(panel.transform, 45,135); Label(panel.transform, "Use as distributor", 92,128,560,34,20, Ink, true);
    modeHint = Label(panel.transform, "", 92,165,560,24,15, Muted);
    Tooltip(distributor.gameObject, "Send this chest's contents to nearby accepting chests when you close it.");
    // A distributor change also increments Revision, so the rules' encoded form changes even when
    // only the mode flips.
    distributor.onValueChanged.AddListener(value=>{ if (!binding) Edit(r=>{ r.Distributor=value; r.Revision++; }); });
    Label(panel.transform, "ACCEPTED ITEMS", 34,212,330,26,15, Ink, true); count = Label(panel.transform, "", 414,212,270,26,14, Muted, false, TextAnchor.MiddleRight); Label(panel.transform, "Item", 112,242,380,20,13, Muted); Label(panel.transform, "Accept", 554,242,56,20,13,Muted,false,TextAnchor.MiddleCenter); Label(panel.transform, "Forget", 616,242,52,20,13,Muted,false,TextAnchor.MiddleCenter); BuildScroll();
    Label(panel.transform, "Mouse wheel to scroll", 34,600,420,20,13, Muted); Label(panel.transform, "Esc to close", 520,600,166,20,13, Muted, false, TextAnchor.MiddleRight);
    Surface(panel.transform, "Footer divider", 34, 625, Width - 68, 1, new Color(Gold.r, Gold.g, Gold.b, .18f));
    status = Label(panel.transform, "Toggle to pause acceptance. X forgets an item.",34,636,652,24,14,Muted);
    // The forced Read fills the rows before the first frame. Input is blocked until Close clears
    // the `blocked` flag.
    Read(true); Scale(); GUIManager.BlockInput(true); blocked = true; EventSystem.current?.SetSelectedGameObject(distributor.gameObject); }

    /// <summary>
    /// Every field tied to the panel is cleared, so Update and Render stop at their null checks.
    /// EscapeFrame records the frame in which the window closed.
    /// </summary>
    internal void Close() { if (panel) UnityEngine.Object.Destroy(panel); if (backdrop) UnityEngine.Object.Destroy(backdrop); backdrop = null; panel = null; target = null; pool.Clear(); ordered.Clear(); scroll = null; content = null; rules = null; modeHint = null; modeAccent = null; if (blocked) GUIManager.BlockInput(false); blocked = false; EscapeFrame = Time.frameCount; }
    /// <summary>
    /// Drops the button once the inventory no longer shows the chest being observed.
    /// </summary>
    internal bool IsOpen => panel; internal void Update() { if (observed && (!InventoryGui.instance || Patches.Current(InventoryGui.instance) != observed)) Observe(null);
        if (!panel) { if (observed && Input.GetKeyDown(KeyCode.F8)) Open(); return; }
        // Closes the window if the player dies, the chest is gone or no longer editable, or the
        // player moves more than 5 units away.
        if (!Player.m_localPlayer || Player.m_localPlayer.IsDead() || !target || !GUIManager.CustomGUIFront || !Editable(target) || Vector3.Distance(Player.m_localPlayer.transform.position, target.transform.position) > 5) { Close(); return; }
        if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")) { Close(); return; } Scale();
        // Uses unscaled time, so the quarter-second poll still runs if the game's time scale
        // changes.
        if (Time.unscaledTime >= nextRefresh) { nextRefresh = Time.unscaledTime + .25f; Read(false); } }
    static bool Editable(Container c) => GameState.Supported(c)&&c.IsOwner()&&GameState.LocalAccess(c)&&!Patches.Locked(c);
    /// <summary>
    /// Shrinks the panel, never enlarges it, to fit 744×704, which is the panel plus a 12-unit
    /// margin on each side. For example, a 1280×600 canvas gives min(1, 1.72, 0.85) = 0.85.
    /// </summary>
    void Scale() { var p = GUIManager.CustomGUIFront.GetComponent<RectTransform>().rect; panel.transform.localScale = Vector3.one*Mathf.Min(1, Mathf.Min(p.width/744, p.height/704)); }

    /// <summary>
    /// A failed decode leaves `encoded` unchanged, so later unforced refreshes attempt the decode
    /// again.
    /// </summary>
    void Read(bool force) { var e = GameState.Encoded(GameState.Data(target)); if (!force && e == encoded) return; try { rules = Core.Rules.Decode(e); encoded=e; ordered.Clear();
        // Items are sorted by display name, ignoring case, with ties broken by the ordinal item
        // id, so the order is stable.
        ordered.AddRange(rules.Items.Keys.OrderBy(Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(id=>id, StringComparer.Ordinal)); binding=true; distributor.SetIsOnWithoutNotify(rules.Distributor); binding=false;
        modeHint.text = rules.Distributor ? "Distributes to nearby accepting chests when closed." : "Receives items matching the enabled rules below.";
        modeAccent.color = rules.Distributor ? Gold : new Color(.55f,.49f,.36f,.70f);
        // The content area is at least the viewport's height of 314. For example, ten items give
        // 10×76 = 760.
        count.text = ordered.Count + " entries"; empty.gameObject.SetActive(ordered.Count == 0); content.sizeDelta = new Vector2(RowWidth, Mathf.Max(314, ordered.Count*RowHeight));
        // The offset is clamped after a resize, so a shorter list can't leave the view past its
        // end. For 760 of content, the largest offset is 760−314 = 446.
        var maxTop = Mathf.Max(0, content.rect.height - scroll.viewport.rect.height); content.anchoredPosition = new Vector2(0, Mathf.Clamp(content.anchoredPosition.y, 0, maxTop)); scroll.StopMovement(); Render(); }
        catch(Exception x){ binding=false; status.text = "Chest rules could not be read. Saved data was preserved."; Plugin.Instance.Error("Acceptance list", x); } }

    /// <summary>
    /// Returns true only after the change was written, read back and published. On every false
    /// result the status line explains why.
    /// </summary>
    bool Edit(Action<Core.Rules> change) { if (!Editable(target)) { status.text="Chest ownership changed. Reopen chest rules to edit."; return false; }
        // If the stored data differs from what the user last saw, the edit is refused and the view
        // refreshed, rather than overwriting the newer rules.
        var z = GameState.Data(target); if (GameState.Encoded(z) != encoded) { Read(true); status.text = "Rules changed. Please try again."; return false; }
        // The change is applied to a fresh decode of `encoded`, not to the displayed `rules`
        // object. The write is checked by reading it back before it is published.
        try { var r=Core.Rules.Decode(encoded); change(r); var next=r.Encode(); z.Set("hearthsort.rules.v1",next); if (GameState.Encoded(z)!=next) throw new InvalidOperationException("Rule write did not persist."); Plugin.Instance.Network.Publish(z); Read(true); return true; }
        catch(Exception x){ Read(true); status.text = "Could not save that edit. Please try again."; Plugin.Instance.Error("Rule edit",x); return false; } }

    /// <summary>
    /// The border is 664×ViewHeight. Inside it sit a 1-unit inset, a 638×314 masked viewport at
    /// 6,6, and a 10-wide scroll track at x=650.
    /// </summary>
    void BuildScroll() { var border = Surface(panel.transform, "Inset border", 28, 264, 664, ViewHeight, new Color(.43f,.36f,.23f,.80f));
        Surface(border.transform, "Inset", 1,1,662,324, new Color(.055f,.048f,.035f,.98f));
        var viewport = Surface(border.transform, "Viewport", 6,6,RowWidth,314,Color.clear); viewport.raycastTarget = true; viewport.gameObject.AddComponent<RectMask2D>();
        content = Rect(viewport.transform, "Rows", 0,0,RowWidth,ViewHeight); empty = Label(viewport.transform,"No items learned yet.\nPut an example item in this chest to teach it.",14,20,610,64,18,Muted);
        var track = Surface(border.transform, "Scroll track", 650, 6, 10, 314, new Color(.18f,.16f,.12f)); track.raycastTarget = true;
        var thumb = Surface(track.transform, "Scroll thumb", 0,0,10,314,new Color(.66f,.55f,.35f)); thumb.rectTransform.anchorMin = Vector2.zero; thumb.rectTransform.anchorMax = Vector2.one; thumb.rectTransform.offsetMin = thumb.rectTransform.offsetMax = Vector2.zero; thumb.raycastTarget = true;
        var bar = track.gameObject.AddComponent<Scrollbar>(); bar.handleRect = thumb.rectTransform; bar.targetGraphic = thumb; bar.direction = Scrollbar.Direction.BottomToTop;
        // The ScrollRect sits on the border, so mouse-wheel input anywhere over the list area
        // scrolls it.
        scroll = border.gameObject.AddComponent<ScrollRect>(); scroll.viewport = viewport.rectTransform; scroll.content = content; scroll.horizontal=false; scroll.vertical=true; scroll.inertia=false; scroll.movementType=ScrollRect.MovementType.Clamped; scroll.scrollSensitivity=360;
        // Each scroll step re-renders, because the pooled rows must move to the newly visible
        // indices.
        scroll.verticalScrollbar=bar; scroll.verticalScrollbarVisibility=ScrollRect.ScrollbarVisibility.Permanent; scroll.onValueChanged.AddListener(_=>Render());
        // Eight rows are enough: the viewport shows about four 76-unit rows, and Render starts one
        // row above the first visible one.
        for (int r=0;r<8;r++) { var row=new Row(); var bg=Surface(content,"Acceptance row",0,0,RowWidth,RowHeight-5, new Color(.09f,.095f,.085f,.96f)); row.Object=bg.gameObject; row.Background=bg; row.Accent=Surface(bg.transform,"Acceptance accent",0,8,2,55, Gold);
            row.Icon=Surface(bg.transform,"Item icon",14,12,46,46,Color.white); row.Icon.preserveAspect=true;
            row.Name=Label(bg.transform,"",78,4,431,46,20, Ink, true); row.Name.supportRichText=false; row.Name.verticalOverflow = VerticalWrapMode.Truncate; row.Name.raycastTarget=true; Tooltip(row.Name.gameObject,"");
            row.State=Label(bg.transform,"",78,53,420,16,12, Muted);
            row.Accept=MakeToggle(bg.transform,529,18); row.Delete=MakeButton(bg.transform,"X",587,18,40, ()=>Delete(row));
            Tooltip(row.Accept.gameObject, "Enable or pause acceptance. Paused items stay on the list."); Tooltip(row.Delete.gameObject, "Forget this item completely. Stored items stay in the chest.");
            // The item id is read when the toggle changes, not when the row is built, because
            // pooled rows are reassigned to new items as the list scrolls.
            row.Accept.onValueChanged.AddListener(value=>{ if (binding || row.Id==null) return; var id=row.Id; if (Edit(r=>r.Enable(id,value))) status.text = Name(id)+(value?": acceptance enabled.":": acceptance paused."); });
            // Unity's automatic navigation is turned off. AcceptanceNavigation forwards moves to
            // Navigate, with the row's current index and its column.
            foreach (var button in new Selectable[]{row.Accept,row.Delete}) { button.navigation=new Navigation{mode=Navigation.Mode.None}; var navigation=button.gameObject.AddComponent<AcceptanceNavigation>(); navigation.Window=this; navigation.RowIndex=()=>row.Index; navigation.DeleteColumn=button==row.Delete; }
            pool.Add(row); } }

    /// <summary>
    /// The first pooled row takes the item one above the top visible one. For an offset of 200,
    /// (int)(200/76)−1 = 1, so the rows show items 1 to 8. Rows with no item are hidden.
    /// </summary>
    void Render() { if (!content || rules==null) return; int first=Math.Max(0,(int)(content.anchoredPosition.y/RowHeight)-1); binding=true; foreach(var row in pool){ int i=first++; row.Index=i; row.Id=i<ordered.Count?ordered[i]:null; row.Object.SetActive(row.Id!=null); if(row.Id==null)continue;
        row.Object.GetComponent<RectTransform>().anchoredPosition=new Vector2(0,-i*RowHeight); row.Name.text=Name(row.Id); row.Name.GetComponent<UITooltip>().m_text=row.Name.text;
        var prefab=ObjectDB.instance.GetItemPrefab(row.Id); var item=prefab?prefab.GetComponent<ItemDrop>():null; row.Icon.sprite=item?item.m_itemData.GetIcon():null; row.Icon.color=row.Icon.sprite?Color.white:new Color(.6f,.57f,.48f,.25f);
// Background shading alternates by item index, not by pool slot, so the striping stays fixed as
// rows are recycled.
var enabled=rules.Items[row.Id]; row.Accept.SetIsOnWithoutNotify(enabled); row.State.text=enabled?"Accepting":"Paused"; row.Background.color=i%2==0?new Color(.105f,.093f,.072f,.96f):new Color(.078f,.070f,.056f,.96f); row.Accent.color=enabled?new Color(Gold.r,Gold.g,Gold.b,.50f):new Color(Muted.r,Muted.g,Muted.b,.22f); row.Name.color=enabled?Ink:Muted; row.State.color=enabled?new Color(.77f,.67f,.46f):Muted; if(!enabled&&row.Icon.sprite)row.Icon.color=new Color(.7f,.7f,.7f,.85f); }
    binding=false; }

    /// <summary>
    /// The id and index are saved before Edit, because the refresh inside Edit reassigns the row.
    /// Afterwards, focus moves to the row that now holds the same index, or to the last row. If the
    /// list is empty, focus moves to the distributor toggle.
    /// </summary>
    void Delete(Row row) { string id=row.Id; int place=row.Index; if(id==null)return; if(!Edit(r=>r.Delete(id)))return; status.text=Name(id)+" removed. Stored items are unchanged."; if(ordered.Count>0)Select(Math.Min(place,ordered.Count-1),false); else EventSystem.current?.SetSelectedGameObject(distributor.gameObject); }
    /// <summary>
    /// Up and Down change the row and keep the column. Left and Right keep the row and switch
    /// between the Accept and Delete controls. With an empty list, Down computes −1, which Select
    /// ignores.
    /// </summary>
    internal void Navigate(int index, bool delete, MoveDirection direction){ if(direction==MoveDirection.Up)Select(Math.Max(0,index-1),delete); else if(direction==MoveDirection.Down)Select(Math.Min(ordered.Count-1,index+1),delete); else if(direction==MoveDirection.Left)Select(index,false); else if(direction==MoveDirection.Right)Select(index,true); }
    /// <summary>
    /// Scrolls just enough to show the whole row. For example, index 5 at offset 0 has its bottom
    /// at 456, past 314, so the offset becomes 456−314 = 142. The pooled row for that index is
    /// found only after Render has reassigned the rows.
    /// </summary>
    void Select(int index,bool delete){ if(index<0||index>=ordered.Count)return; float top=content.anchoredPosition.y, item=index*RowHeight; if(item<top)top=item; else if(item+RowHeight>top+scroll.viewport.rect.height)top=item+RowHeight-scroll.viewport.rect.height; content.anchoredPosition=new Vector2(0,top); Render(); var row=pool.FirstOrDefault(r=>r.Index==index); if(row!=null)EventSystem.current?.SetSelectedGameObject(delete?row.Delete.gameObject:row.Accept.gameObject); }
    /// <summary>
    /// Falls back to the raw id when no item prefab or ItemDrop is found.
    /// </summary>
    static string Name(string id){ var prefab=ObjectDB.instance?ObjectDB.instance.GetItemPrefab(id):null; var item=prefab?prefab.GetComponent<ItemDrop>():null; return item?Localization.instance.Localize(item.m_itemData.m_shared.m_name):id; }
    /// <summary>
    /// RowWidth equals the viewport width, and ViewHeight is the height of the list's border.
    /// </summary>
    const float RowWidth = 638, RowHeight = 76, ViewHeight = 326;
    static readonly Vector2 TopLeft = new Vector2(0,1); static readonly Color Ink=new Color(.95f,.92f,.83f), Muted=new Color(.77f,.75f,.69f), Gold=new Color(.94f,.73f,.36f);
    sealed class Row { internal GameObject Object; internal Image Icon,Background,Accent; internal Text Name,State; internal Toggle Accept; internal Button Delete; internal int Index; internal string Id; }
    /// <summary>
    /// The label is hidden, and the 30×30 box is centred inside a 36×36 hit area placed at x, y
    /// from the parent's top-left corner.
    /// </summary>
    static Toggle MakeToggle(Transform parent,float x,float y){var o=GUIManager.Instance.CreateToggle(parent,30,30);var r=o.GetComponent<RectTransform>();r.SetParent(parent,false);r.pivot=r.anchorMin=r.anchorMax=TopLeft;r.anchoredPosition=new Vector2(x,-y);r.sizeDelta=new Vector2(36,36);var label=o.transform.Find("Label");if(label)label.gameObject.SetActive(false);var box=o.transform.Find("Background") as RectTransform;if(box){box.pivot=box.anchorMin=box.anchorMax=new Vector2(.5f,.5f);box.anchoredPosition=Vector2.zero;box.sizeDelta=new Vector2(30,30);}return o.GetComponent<Toggle>();}
    /// <summary>
    /// CreateButton takes a centre point, so the top-left x, y becomes x+width/2 and −y−18, half of
    /// the 36-unit height. The take-all button's material is copied for a matching look.
    /// </summary>
    static Button MakeButton(Transform parent,string text,float x,float y,float width,Action action){var o=GUIManager.Instance.CreateButton(text,parent,TopLeft,TopLeft,new Vector2(x+width/2,-y-18),width,36);var b=o.GetComponent<Button>();b.onClick.AddListener(()=>action());var reference=InventoryGui.instance?AccessTools.Field(typeof(InventoryGui),"m_takeAllButton").GetValue(InventoryGui.instance) as Button:null;if(reference&&reference.image)b.image.material=reference.image.material;return b;}
    /// <summary>
    /// The tooltip is enabled only when a prefab was found, so it is disabled when none is found.
    /// </summary>
    void Tooltip(GameObject control,string text){var tip=control.GetComponent<UITooltip>()??control.AddComponent<UITooltip>();tip.m_tooltipPrefab=tooltipPrefab;tip.m_topic="";tip.m_text=text;tip.enabled=tip.m_tooltipPrefab;}
    /// <summary>
    /// All layout uses top-left anchors, with y measured downward, which is stored as a negative
    /// anchored position.
    /// </summary>
    static RectTransform Rect(Transform parent,string name,float x,float y,float width,float height){var o=new GameObject(name,typeof(RectTransform));var r=o.GetComponent<RectTransform>();r.SetParent(parent,false);r.anchorMin=r.anchorMax=r.pivot=TopLeft;r.anchoredPosition=new Vector2(x,-y);r.sizeDelta=new Vector2(width,height);return r;}
    /// <summary>
    /// The image ignores raycasts by default, so decorative surfaces don't block clicks.
    /// Interactive ones, such as the viewport and the scroll track, turn this back on.
    /// </summary>
    static Image Surface(Transform parent,string name,float x,float y,float width,float height,Color color){var r=Rect(parent,name,x,y,width,height).gameObject.AddComponent<Image>();r.color=color;r.raycastTarget=false;return r;}
    /// <summary>
    /// Like MakeButton, the top-left box is converted to the centre point CreateText expects. The
    /// text ignores raycasts and wraps horizontally.
    /// </summary>
    static Text Label(Transform parent,string text,float x,float y,float width,float height,int size,Color color,bool bold=false,TextAnchor alignment=TextAnchor.MiddleLeft){var t=GUIManager.Instance.CreateText(text,parent,TopLeft,TopLeft,new Vector2(x+width/2,-y-height/2),bold?GUIManager.Instance.AveriaSerifBold:GUIManager.Instance.AveriaSerif,size,color,false,Color.black,width,height,false).GetComponent<Text>();t.alignment=alignment;t.raycastTarget=false;t.horizontalOverflow=HorizontalWrapMode.Wrap;return t;}
}
