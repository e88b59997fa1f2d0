/*
 * Runs the modal destination picker that opens from a teleport circle or from a scroll, and sends
 * the player to the chosen circle. The static Open call takes the window instance set in Awake and
 * holds a focus token, which gates both Update and OnGUI. It resets all per-session state and
 * calls Snapshot, which builds one Row per activated circle with its distance, cost, owner and a
 * blocking reason. Filter then copies the rows that match the search into the visible list, which
 * the list, the detail pane, the keys and TravelSelected all index through _selection. Typing,
 * clicking or saving an alias only sets _filterDirty, and Update re-filters on its next call.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Teleport.Circles;
using PRIRONOR.Teleport.Localization;
using PRIRONOR.Teleport.Persistence;
using PRIRONOR.Teleport.Public;
using PRIRONOR.Teleport.Rules;
using PRIRONOR.Teleport.Travel;
using UnityEngine;

namespace PRIRONOR.Teleport.UI;

internal sealed class CircleWindow : MonoBehaviour, IModWindow {
    /// <summary>
    /// Each row holds the text for one circle, built once per Snapshot. Unavailable is null when
    /// travel is allowed, and otherwise holds the reason shown in place of the route hint.
    /// </summary>
    private sealed class Row {
        internal CircleInfo Circle;
        internal string DisplayName, OriginalName, Search, Detail, Cost;
        internal string Owner, Distance;
        internal string Unavailable;
    }
    private readonly List<Row> _rows = new();
    private readonly List<Row> _visible = new();
    /// <summary>
    /// While _editingAlias is non-null, the detail pane shows the alias editor instead of the
    /// travel controls, and HandleKeys ignores every key except Enter.
    /// </summary>
    private Row _editingAlias; private string _aliasText, _aliasEdit, _aliasLabel, _aliasHelp, _aliasSave, _aliasReset, _aliasCancel, _aliasInvalid, _aliasSaved, _aliasDuplicate;
    /// <summary>
    /// Besides loading the labels, this clears any alias edit left over from an earlier session,
    /// because Open calls it on every opening.
    /// </summary>
    private void LoadAliasLabels() { _editingAlias=null;_aliasEdit=Tr.Get("tele_alias_edit");_aliasLabel=Tr.Get("tele_alias_label");_aliasHelp=Tr.Get("tele_alias_help");_aliasSave=Tr.Get("tele_alias_save");_aliasReset=Tr.Get("tele_alias_reset");_aliasCancel=Tr.Get("tele_alias_cancel");_aliasInvalid=Tr.Get("tele_alias_invalid");_aliasSaved=Tr.Get("tele_alias_saved");_aliasDuplicate=Tr.Get("tele_alias_duplicate"); }
    /// <summary>
    /// The text box starts with the stored alias for this circle. Dropping keyboard focus makes the
    /// box show that text.
    /// </summary>
    private void BeginAliasEdit(Row row) { _editingAlias=row;_aliasText=CircleAliases.Get(_player,row.Circle.Id);_message=string.Empty;GUI.FocusControl(null); }
    private void DrawAliasEditor() {
        RunestoneGui.Label(new Rect(698,299,354,30),_aliasLabel,_skin.Small);
        _skin.Inset(new Rect(698,337,354,44));GUI.SetNextControlName("CircleAlias");_aliasText=GUI.TextField(new Rect(698,337,354,44),_aliasText,40,_skin.SearchStyle);
        RunestoneGui.Label(new Rect(698,391,354,68),_aliasHelp,_skin.Small);
        if(_skin.Button(new Rect(698,472,354,44),_aliasSave,primary:true))SaveAlias();
        // Reset empties the text and saves it through the same path as Save, so CircleAliases
        // decides what an empty alias means.
        if(_skin.Button(new Rect(698,530,354,44),_aliasReset))    {_aliasText=string.Empty;SaveAlias();}
        if(_skin.Button(new Rect(698,588,354,44),_aliasCancel)){_editingAlias=null;GUI.FocusControl(null);}
    }
    private void SaveAlias() {
        var row=_editingAlias;if(row==null)return;
        // When CircleAliases rejects the text, the editor stays open and only the invalid message
        // is shown.
        if(!CircleAliases.Set(_player,row.Circle.Id,_aliasText)){_message=_aliasInvalid;return;}
        // The row's name fields are rebuilt with the same rules Snapshot uses. The subtitle shows
        // the biome (Detail) when the display name equals the real name, and the real name
        // otherwise. The search text is rebuilt so the next Filter matches the new alias.
        row.DisplayName=CircleAliases.DisplayName(_player,row.Circle);row.OriginalName=row.DisplayName==row.Circle.Name?row.Detail:row.Circle.Name;row.Search=row.DisplayName+" "+row.Circle.Name+" "+row.Detail;_message=_aliasSaved;
        // The duplicate check runs after the alias is already stored, so it only swaps the saved
        // message for a warning. The comparison ignores case and skips the row being edited.
        for(int i=0;i<_rows.Count;i++)if(!ReferenceEquals(_rows[i],row)&&string.Equals(_rows[i].DisplayName,row.DisplayName,StringComparison.OrdinalIgnoreCase)){_message=_aliasDuplicate;break;}
        _editingAlias=null;_filterDirty=true;GUI.FocusControl(null);
    }

    /// <summary>
    /// Awake sets this, Open reads it, and OnDestroy clears it only while it still points to the
    /// window being destroyed.
    /// </summary>
    private static CircleWindow _instance;

    private Player _player;
    private TeleportCircle _origin;
    private ItemDrop.ItemData _scroll;
    private IFocusToken _focus;
    private Texture2D _icon;
    private RunestoneGui _skin;

    /// <summary>All visible strings are resolved once when the Circle/scroll UI
    /// opens, not on every repainted frame.</summary>
    private string _destinationsLabel, _destinationLabel, _distanceLabel, _costLabel,
        _ownerLabel, _clearLabel, _routeHint, _title, _subtitle, _travel, _map, _searchLabel,
        _empty, _hint;
    private string _search = string.Empty;
    private string _message;
    private bool _filterDirty;
    private int _selection;
    /// <summary>
    /// HandleKeys compares this to the current frame so the number key that opened the window isn't
    /// read as a choice.
    /// </summary>
    private int _openedFrame;
    private Vector2 _scrollPosition;
    /// <summary>
    /// Update closes a circle-opened window once the player moves more than 6 m from this point
    /// (squared distance 36).
    /// </summary>
    private Vector3 _openingPosition;

    private void Awake()
    {
        _instance = this;
        useGUILayout = false;
        _icon = TeleportArt.Load("Icons/mapa_circulo.png");
        _skin = new RunestoneGui(true);
    }

    /// <summary>
    /// Returns true only when a focus token was acquired and is active. It returns false for a
    /// missing window, a non-local, dead or teleporting player, travel already in progress, no
    /// focus available, or no destinations.
    /// </summary>
    internal static bool Open(Player player, TeleportCircle origin, ItemDrop.ItemData scroll)
    {
        var window = _instance;
        if (window == null || player == null || player != Player.m_localPlayer ||
            player.IsDead() || player.IsTeleporting() || CircleTravel.IsActive ||
            !MTFoundationPlugin.TryGetFocus(out var focus))
            return false;

        // Closing first releases any token from an earlier session before the fields are
        // overwritten.
        window.Close(FocusCloseReason.UserDismissed);
        window._player = player;
        window._origin = origin;
        window._scroll = scroll;
        window._openingPosition = player.transform.position;
        if (window._skin == null) window._skin = new RunestoneGui(true);
        window._skin.RefreshFont();
        window._destinationsLabel = Tr.Get("tele_ui_destinations");
        window._destinationLabel = Tr.Get("tele_ui_destination");
        window._distanceLabel = Tr.Get("tele_ficha_distancia");
        window._costLabel = Tr.Get("tele_ficha_coste");
        window._ownerLabel = Tr.Get("tele_ficha_dueno");
        window._clearLabel = Tr.Get("tele_ui_clear");
        window._routeHint = Tr.Get("tele_ui_route_hint");
        window._title = Tr.Get("tele_circulo_ui_title");
        window._subtitle = Tr.Get(scroll != null ? "tele_circulo_ui_sub_scroll" : "tele_circulo_ui_sub_circle");
        window._travel = Tr.Get("tele_circulo_ui_travel");
        window._map = Tr.Get("tele_ver_mapa");
        window._searchLabel = Tr.Get("tele_ficha_buscar");
        window._empty = Tr.Get("tele_ficha_sin_resultados");
        window._hint = Tr.Get("tele_circulo_ui_close_help");
        window.LoadAliasLabels();
        window._message = string.Empty;
        window._search = string.Empty;
        window._selection = 0;
        window._openedFrame = Time.frameCount;
        window._scrollPosition = Vector2.zero;
        window.Snapshot();
        // With no rows, the player gets a centre message and the window stays closed. _player is
        // cleared and no focus token is acquired.
        if (window._rows.Count == 0)
        {
            player.Message(MessageHud.MessageType.Center,
                Tr.Get(scroll != null ? "tele_pergamino_no_destinations" : "tele_circulo_no_destinations"));
            window._player = null; return false;
        }
        window._focus = focus.Acquire(window);
        return window._focus != null && window._focus.IsActive;
    }

    /// <summary>
    /// The coin count, player position and economy quotes are read once here, so the costs and
    /// blocked reasons stay fixed until the window is opened again.
    /// </summary>
    private void Snapshot()
    {
        _rows.Clear();
        int coins = _player.GetInventory().CountItems("$item_coins");
        var circles = TeleportApi.GetActivated(_player);
        Vector3 playerPosition = _player.transform.position;
        for (int i = 0; i < circles.Count; i++)
        {
            var circle = circles[i];
            // Distance ignores height: only the horizontal x and z offset counts. For example,
            // 2345 m shows as "2.3 km" and 850 m shows as "850 m".
            var delta = circle.Position - playerPosition; delta.y = 0f;
            float distance = delta.magnitude;
            // Scroll travel is free. With no economy service the cost is also 0, so the Cost text
            // is empty.
            int cost = _scroll != null ? 0 : (TeleportApi.Economy?.Quote(_player, playerPosition, circle) ?? 0);
            string biome = Tr.Biome(circle.Biome);
            string display = CircleAliases.DisplayName(_player, circle);
            _rows.Add(new Row
            {
                Circle = circle,
                DisplayName = display,
                OriginalName = display == circle.Name ? biome : circle.Name,
                Search = display + " " + circle.Name + " " + biome,
                Distance = distance >= 1000f ? string.Format("{0:F1} km", distance / 1000f) : string.Format("{0:0} m", distance),
                Owner = TeleportApi.Economy == null ? string.Empty :
                    circle.Owner == CircleOwner.Free ? Tr.Get("tele_dueno_libre") :
                    circle.Owner == CircleOwner.Guild ? Tr.Get(circle.SellerId != 0L && circle.SellerId == _player.GetPlayerID()
                        ? "tele_dueno_vendido_tuyo" : "tele_dueno_gremio") : string.Empty,
                Unavailable = TeleportTravelRules.IsCurrentDestination(delta.x, delta.z) ? Tr.Get("tele_circulo_ui_current") :
                    (cost > coins ? Tr.Get("tele_tarifa_falta", cost - coins) : null),
                Detail = biome,
                Cost = _scroll != null ? Tr.Get("tele_ficha_un_pergamino") : cost > 0 ? Tr.Get("tele_ui_gold", cost) : string.Empty,
            });
        }
        // Scroll lists put guild circles first, then sort each group by horizontal squared
        // distance. Circle-opened lists keep the order that TeleportApi returned.
        if (_scroll != null)
            _rows.Sort((a, b) =>
            {
                bool aGuild = a.Circle.Owner == CircleOwner.Guild, bGuild = b.Circle.Owner == CircleOwner.Guild;
                if (aGuild != bGuild) return aGuild ? -1 : 1;
                var da = a.Circle.Position - playerPosition; da.y = 0f;
                var db = b.Circle.Position - playerPosition; db.y = 0f;
                return da.sqrMagnitude.CompareTo(db.sqrMagnitude);
            });
        // Selects the first row that isn't blocked. Open has just emptied the search, so all rows
        // are visible and the index is also valid in _visible.
        _selection = 0;
        for (int i = 0; i < _rows.Count; i++) if (_rows[i].Unavailable == null) { _selection = i; break; }
        Filter();
    }

    /// <summary>
    /// The match is a case-insensitive substring test, so an empty search keeps every row. The
    /// selection is clamped to the new list and becomes 0 when nothing matches, which the draw and
    /// travel guards treat as no selection.
    /// </summary>
    private void Filter()
    {
        _visible.Clear();
        for (int i = 0; i < _rows.Count; i++)
            if (_rows[i].Search.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0) _visible.Add(_rows[i]);
        _selection = Mathf.Clamp(_selection, 0, Mathf.Max(0, _visible.Count - 1));
        _filterDirty = false;
    }

    private void Update()
    {
        if (_focus == null || !_focus.IsActive) return;
        // Closes the window whenever the player changes, dies, starts teleporting or opens another
        // game menu. A circle-opened window also closes when its circle is gone or the player
        // walks away, but a scroll-opened one does not.
        if (_player == null || _player != Player.m_localPlayer || _player.IsDead() || _player.IsTeleporting() ||
            InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() ||
            _scroll == null && (_origin == null || (_openingPosition - _player.transform.position).sqrMagnitude > 36f))
        { Close(FocusCloseReason.UserDismissed); return; }
        if (_filterDirty) Filter();
    }

    /// <summary>
    /// Close can be called more than once. Disposing the token makes Update, OnGUI and HandleKeys
    /// return early, while the rows are left in place until the next Snapshot.
    /// </summary>
    public void Close(FocusCloseReason reason)
    {
        _editingAlias=null;
        _focus?.Dispose(); _focus = null; _player = null; _origin = null; _scroll = null;
    }

    private void OnDisable() { Close(FocusCloseReason.PluginDisabled); }
    private void OnDestroy() { Close(FocusCloseReason.PluginDisabled); if (ReferenceEquals(_instance, this)) _instance = null; }

    /// <summary>
    /// A blocked row only shows its reason. A failed request keeps the window open with a failure
    /// message.
    /// </summary>
    private void TravelSelected()
    {
        if (_selection < 0 || _selection >= _visible.Count) return;
        if (_visible[_selection].Unavailable != null) { _message = _visible[_selection].Unavailable; return; }
        if (CircleTravel.Request(_player, _origin, _visible[_selection].Circle, _scroll))
            Close(FocusCloseReason.UserDismissed);
        else _message = Tr.Get("tele_failed");
    }

    /// <summary>
    /// The whole UI is laid out in a fixed 1120 by 760 space and scaled to fit. At 1920 by 1080 the
    /// scale is min(1.15, 1.686, 1.379) = 1.15, which centres a 1288 by 874 panel at offset (316,
    /// 103). The finally block restores the global GUI state that was changed.
    /// </summary>
    private void OnGUI()
    {
        if (_focus == null || !_focus.IsActive || _skin == null) return;
        int oldDepth = GUI.depth;
        Matrix4x4 oldMatrix = GUI.matrix;
        Color oldColor = GUI.color;
        try
        {
            GUI.depth = -50;
            GUI.color = Color.white;
            float scale = Mathf.Min(1.15f, (Screen.width - 32f) / 1120f, (Screen.height - 32f) / 760f);
            GUI.matrix = Matrix4x4.TRS(new Vector3((Screen.width - 1120f * scale) * 0.5f, (Screen.height - 760f * scale) * 0.5f, 0f),
                Quaternion.identity, new Vector3(scale, scale, 1f));
            _skin.Surface(new Rect(0, 0, 1120, 760), false);

            RunestoneGui.Label(new Rect(58, 44, 930, 48), _title, _skin.Heading);
            if (_skin.Button(new Rect(1004, 44, 58, 46), "X")) { Close(FocusCloseReason.UserDismissed); return; }
            RunestoneGui.Label(new Rect(60, 94, 990, 36), _subtitle, _skin.Body);
            _skin.Divider(new Rect(60, 144, 1000, 1));

            DrawDestinations();
            // A double-click in the list may have travelled and closed the window, so drawing
            // stops here.
            if (_focus == null || !_focus.IsActive) return;
            DrawDestination();
            _skin.Divider(new Rect(60, 650, 1000, 1));
            RunestoneGui.Label(new Rect(60, 658, 995, 40), string.IsNullOrEmpty(_message) ? _hint : _message, _skin.Small);
            HandleKeys();
        }
        finally { GUI.matrix = oldMatrix; GUI.depth = oldDepth; GUI.color = oldColor; }
    }

    private void DrawDestinations()
    {
        RunestoneGui.Label(new Rect(60, 160, 530, 28), _searchLabel, _skin.Small);
        _skin.Inset(new Rect(60, 194, 460, 44));
        GUI.SetNextControlName("CircleSearch");
        string queried = GUI.TextField(new Rect(60, 194, 460, 44), _search, 80, _skin.SearchStyle);
        if (queried != _search) ChangeSearch(queried);
        if (_skin.Button(new Rect(528, 194, 116, 44), _clearLabel, false, _search.Length > 0)) ChangeSearch(string.Empty);

        RunestoneGui.Label(new Rect(60, 248, 580, 30), _destinationsLabel, _skin.Strong);
        var list = new Rect(60, 288, 584, 348);
        _skin.Inset(new Rect(list.x - 6, list.y - 6, list.width + 12, list.height + 12));
        // Each row takes a 94-unit step (86 units of row plus a gap). Six rows need 564 units,
        // which is more than the 348-unit view, so the list scrolls.
        var content = new Rect(0, 0, 560, Mathf.Max(list.height, _visible.Count * 94f));
        _scrollPosition = GUI.BeginScrollView(list, _scrollPosition, content);
        bool doubleClicked = false;
        try
        {
            for (int i = 0; i < _visible.Count; i++)
            {
                var rowRect = new Rect(0, i * 94, 558, 86);
                // Rows wholly outside the scrolled viewport are skipped, and row coordinates are
                // in scroll-content space.
                if (rowRect.yMax < _scrollPosition.y || rowRect.y > _scrollPosition.y + list.height) continue;
                _skin.Row(rowRect, i == _selection, rowRect.Contains(Event.current.mousePosition));
                if (Event.current.type == EventType.Repaint && _icon != null)
                    GUI.DrawTexture(new Rect(16, rowRect.y + 20, 46, 46), _icon, ScaleMode.ScaleToFit);
                var row = _visible[i];
                RunestoneGui.Label(new Rect(76, rowRect.y + 8, 464, 42), row.DisplayName, _skin.Body);
                RunestoneGui.Label(new Rect(76, rowRect.y + 51, 328, 26), row.OriginalName, _skin.Small);
                RunestoneGui.Label(new Rect(414, rowRect.y + 51, 125, 26), row.Distance, _skin.Small);
                // The click count is read before the invisible button handles the event.
                int clicks = Event.current.clickCount;
                // A click selects the row, cancels any alias edit and clears the message. A second
                // click of a double-click is what triggers travel.
                if (GUI.Button(rowRect, GUIContent.none, GUIStyle.none))
                { _editingAlias=null;_selection = i; _message = string.Empty; GUI.FocusControl(null); doubleClicked = clicks == 2; }
            }
            if (_visible.Count == 0) RunestoneGui.Label(new Rect(18, 22, 520, 90), _empty, _skin.Body);
        }
        finally { GUI.EndScrollView(); }
        // Travel runs only after EndScrollView, so the scroll view's begin and end stay paired
        // even though travel may close the window.
        if (doubleClicked && _editingAlias==null) TravelSelected();
    }

    private void DrawDestination()
    {
        _skin.Inset(new Rect(680, 156, 386, 486));
        RunestoneGui.Label(new Rect(698, 160, 360, 30), _destinationLabel, _skin.Small);
        if (_selection < 0 || _selection >= _visible.Count) return;
        var row = _visible[_selection];
        RunestoneGui.Label(new Rect(698, 200, 354, 60), row.DisplayName, _skin.Heading);
        RunestoneGui.Label(new Rect(698, 259, 354, 36), row.OriginalName, _skin.Small);
        // In edit mode the alias editor takes the place of the distance, owner, cost and travel
        // controls.
        if(_editingAlias!=null){DrawAliasEditor();return;}
        if(_skin.Button(new Rect(698,299,354,36),_aliasEdit))BeginAliasEdit(row);
        RunestoneGui.Label(new Rect(698, 343, 170, 28), _distanceLabel, _skin.Small);
        RunestoneGui.Label(new Rect(878, 340, 174, 32), row.Distance, _skin.Strong);
        if (!string.IsNullOrEmpty(row.Owner))
        {
            RunestoneGui.Label(new Rect(698, 380, 354, 26), _ownerLabel, _skin.Small);
            RunestoneGui.Label(new Rect(698, 409, 354, 36), row.Owner, _skin.Body);
        }
        if (!string.IsNullOrEmpty(row.Cost))
        {
            RunestoneGui.Label(new Rect(698, 452, 154, 28), _costLabel, _skin.Small);
            RunestoneGui.Label(new Rect(858, 450, 194, 32), row.Cost, _skin.Strong);
        }
        RunestoneGui.Label(new Rect(698, 491, 354, 44), row.Unavailable ?? _routeHint, _skin.Small);
        if (_skin.Button(new Rect(698, 546, 354, 52), _travel, primary: true, enabled: row.Unavailable == null)) TravelSelected();
        // The circle's position is read before the window closes, and then the map is shown at
        // that point.
        if (_skin.Button(new Rect(698, 605, 354, 42), _map))
        {
            Vector3 point = row.Circle.Position;
            Close(FocusCloseReason.UserDismissed);
            CircleMapPins.Show(point);
        }
    }

    /// <summary>
    /// Filtering is deferred to the next Update. The selection goes back to the first match and the
    /// list scrolls to the top.
    /// </summary>
    private void ChangeSearch(string query)
    {
        _search = query; _filterDirty = true; _selection = 0; _message = string.Empty; _scrollPosition = Vector2.zero;
    }

    private void HandleKeys()
    {
        if (_focus == null || !_focus.IsActive) return;
        var e = Event.current; if (e.type != EventType.KeyDown) return;
        // In alias editing, Enter and keypad Enter save, and every other key is left to the text
        // box.
        if(_editingAlias!=null){if(e.keyCode==KeyCode.Return||e.keyCode==KeyCode.KeypadEnter){e.Use();SaveAlias();}return;}
        // Number keys 1–9 travel to that list position, but only when the search is empty and the
        // search box doesn't have focus, so typing digits still works. The hotbar key that opened the
        // window in this frame is not a choice.
        if (e.keyCode >= KeyCode.Alpha1 && e.keyCode <= KeyCode.Alpha9 && Time.frameCount != _openedFrame &&
            GUI.GetNameOfFocusedControl() != "CircleSearch" && string.IsNullOrEmpty(_search))
        {
            // Alpha1 maps to index 0, so key 3 picks the third visible row. If the number is past
            // the end of the list, TravelSelected does nothing.
            _selection = e.keyCode - KeyCode.Alpha1; e.Use(); TravelSelected(); return;
        }
        if (e.keyCode == KeyCode.Return) { e.Use(); TravelSelected(); return; }

        if (e.keyCode == KeyCode.DownArrow || e.keyCode == KeyCode.UpArrow)
        {
            _selection = Mathf.Clamp(_selection + (e.keyCode == KeyCode.DownArrow ? 1 : -1), 0, Mathf.Max(0, _visible.Count - 1));
            // Clamps the scroll so the selected row fits in the 348-unit view. For selection 5 the
            // allowed range is 228 to 470, so a scroll of 0 becomes 228.
            _scrollPosition.y = Mathf.Clamp(_scrollPosition.y, (_selection + 1) * 94 - 348, _selection * 94);
            e.Use();
        }
    }
}
