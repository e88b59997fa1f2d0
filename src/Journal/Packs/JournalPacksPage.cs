/*
 * Draws and handles an immediate-mode GUI journal page where the player arranges known actions
 * into eight-slot packs for each loadout, picks cast modes, and inspects action details. Prepare
 * resets selection and caches before the page is shown, then Draw runs once per GUI event and does
 * both layout and input. Draw works from top to bottom: loadout tabs, pack tabs, the slot row,
 * category tabs, the scrolling catalog, the optional detail panel and the footer, with HandleDrop
 * last. All changes to packs go through the IActionPackCoordinator obtained each frame. Catalog
 * data, translated text and layout numbers are cached in fields and rebuilt when the descriptor
 * list, player or language changes.
 */
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Journal.Localization;
using PRIRONOR.Journal.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PRIRONOR.Journal.Packs;

/// <summary>
/// Builds layout from scratch on every GUI event, so measuring and drawing must give the same
/// numbers on layout, input and repaint passes.
/// </summary>
internal sealed class JournalPacksPage
{
    /// <summary>
    /// Label and description of the current cast mode, written by TryGetCastMode calls in
    /// MeasureDetail and DrawCastMode and read when the mode block is drawn.
    /// </summary>
    private string _modeLabel;
    private string _modeDescription;
    /// <summary>
    /// Caption and hint are fetched from Tr once, the first time either cast-mode method runs.
    /// </summary>
    private string _modeCaption;
    private string _modeHint;

    /// <summary>
    /// Number of slots in every pack; the slot row, SlotOf, Place and drop resolution all loop up
    /// to this count.
    /// </summary>
    private const int Slots = 8;
    /// <summary>
    /// Unscaled height of one catalog row; it equals DrawCatalog's cell (76) plus label (38) plus
    /// 6, so Draw's estimate matches the real catalog layout.
    /// </summary>
    private const float CatalogRowHeight = 120f;
    /// <summary>
    /// Loadout whose packs are being edited; it may differ from the equipped loadout when the user
    /// picked another tab.
    /// </summary>
    private string _selectedLoadoutId;
    /// <summary>
    /// Pack index being edited; DrawPackTabs clamps it when packs are removed.
    /// </summary>
    private int _selectedPack;
    private int _selectedSlot;
    /// <summary>
    /// Vertical catalog scroll offset in pixels, kept in [0, content height minus viewport] by
    /// DrawCatalog.
    /// </summary>
    private float _scroll;
    /// <summary>
    /// Descriptor shown in the detail panel; null hides the panel and shows the select hint in the
    /// footer.
    /// </summary>
    private ActionDescriptor _inspected;
    /// <summary>
    /// True only when the user picked a loadout tab other than the equipped one; while false, Draw
    /// keeps the selection on the equipped (or first weapon) loadout.
    /// </summary>
    private bool _manualLoadout;
    /// <summary>
    /// Action whose detail scroll position is current; a change resets the detail scroll.
    /// </summary>
    private string _detailActionId;
    /// <summary>
    /// Action being dragged, or null when no drag is pending.
    /// </summary>
    private string _draggedActionId;
    /// <summary>
    /// Screen-space point of the mouse press that started a drag, used for the catalog drag
    /// threshold.
    /// </summary>
    private Vector2 _dragStart;
    /// <summary>
    /// A drag is pending from the press until it turns active; only an active drag shows the ghost
    /// icon and highlights drop targets.
    /// </summary>
    private bool _dragActive;
    /// <summary>
    /// List the catalog draws from; after ApplyFilter it is the same list instance as _filtered.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<ActionDescriptor> _catalog;
    /// <summary>
    /// Player and language that the cached text belongs to; Prepare clears the text caches when
    /// either changes.
    /// </summary>
    private Player _textPlayer;
    private string _textLanguage;

    /// <summary>
    /// Fits as many tiles of at least 160 units as the width allows, with 6-unit gaps, but never
    /// more than there are options. Example at s = 1 with width 500: (500 + 6) / 166 = 3.04, so 3
    /// columns; with 2 options it returns 2. Zero or negative counts give one column.
    /// </summary>
    private int CastModeColumns( int count, float width, float s )
    {
        // A count of zero still needs one column, so the single cycle button in DrawCastMode has a
        // width.
        if( count <= 0 )
            return 1;
        float spacing = 6f * s;
        int maxColumns = Mathf.Max( 1, Mathf.FloorToInt( ( width + spacing ) / ( 160f * s + spacing ) ) );
        return Mathf.Min( count, maxColumns );
    }

    /// <summary>
    /// A button is at least 40 units tall and grows to fit wrapped text plus 8 units of padding; an
    /// icon takes 38 units of the width, which leaves less room for text.
    /// </summary>
    private float CastModeButtonHeight( float width, string label, float s, bool hasIcon )
    {
        float iconSpace = hasIcon ? 38f * s : 0f;
        float textWidth = Mathf.Max( 1f, width - iconSpace );
        float textHeight = MeasureText( label, textWidth, 14, s, FontStyle.Bold );
        return Mathf.Max( 40f * s, textHeight + 8f * s );
    }

    /// <summary>
    /// Gives the height that DrawCastMode will use for the same action and width; the two methods
    /// repeat the same column, row and button-height steps and must be changed together.
    /// </summary>
    private float MeasureCastModeHeight( string actionId, float contentWidth, float s )
    {
        if( _modeCaption == null )
        {
            _modeCaption = Tr.Get( "journal_cast_mode" );
            _modeHint = Tr.Get( "journal_cast_mode_hint" );
        }

        float caption = MeasureText( _modeCaption, contentWidth, 12, s, FontStyle.Bold );
        int count = _currentPacks.GetCastModeCount( actionId );
        int columns = CastModeColumns( count, contentWidth, s );
        // Ceiling division; with no options it still counts one row for the cycle button. Example:
        // 5 options in 3 columns gives (5 + 2) / 3 = 2 rows.
        int rows = ( Mathf.Max( 1, count ) + columns - 1 ) / columns;
        float tile = 6f * s;
        float tileWidth = ( contentWidth - tile * ( columns - 1f ) ) / columns;
        float buttonHeight = 40f * s;
        // Every button in the grid takes the height of the tallest label, so rows stay even.
        for( int i = 0; i < count; i++ )
        {
            if( _currentPacks.TryGetCastModeOption( actionId, i,
                    out string label, out _, out _ ) )
                buttonHeight = Mathf.Max( buttonHeight,
                    CastModeButtonHeight( tileWidth, label, s, hasIcon: true ) );
        }
        // With no option list, only the single button holding the current mode label is sized, and
        // it has no icon space.
        if( count <= 0 )
            buttonHeight = CastModeButtonHeight( tileWidth, _modeLabel, s,
                hasIcon: false );
        // When the mode has no description text, the hint is measured, the same fallback
        // DrawCastMode uses.
        float description = MeasureText( _modeDescription, contentWidth, 11, s, FontStyle.Normal );
        if( description <= 0f )
            description = MeasureText( _modeHint, contentWidth, 11, s, FontStyle.Normal );
        // Caption, 4-unit gap, the rows with 6-unit gaps between them, another 4-unit gap, then
        // the description or hint.
        return caption + 4f * s + rows * buttonHeight + tile * ( rows - 1 ) + 4f * s
               + description;
    }

    /// <summary>
    /// Draws the cast-mode block inside a detail panel and applies clicks. Without options, one
    /// button cycles through modes; with options, a grid of tiles selects one directly. After a
    /// change it reloads the mode label and description.
    /// </summary>
    private void DrawCastMode( string actionId, Rect r, float s )
    {
        if( _modeCaption == null )
        {
            _modeCaption = Tr.Get( "journal_cast_mode" );
            _modeHint = Tr.Get( "journal_cast_mode_hint" );
        }
        float width = r.width;
        float captionHeight = MeasureText( _modeCaption, width, 12, s, FontStyle.Bold );
        // GUI.Label is only called on repaint; other events only need the measured caption height.
        if( Event.current.type == EventType.Repaint )
            GUI.Label( new Rect( r.x, r.y, width, captionHeight ), _modeCaption,
                Style( 12, FontStyle.Bold, TextAnchor.UpperLeft,
                    JournalContextImpl.GoldInkColor, s, true ) );

        int count = _currentPacks.GetCastModeCount( actionId );
        int columns = CastModeColumns( count, width, s );
        int rows = ( Mathf.Max( 1, count ) + columns - 1 ) / columns;
        float tile = 6f * s;
        float tileWidth = ( width - tile * ( columns - 1f ) ) / columns;
        float buttonHeight = 40f * s;
        for( int i = 0; i < count; i++ )
            if( _currentPacks.TryGetCastModeOption( actionId, i, out string label, out _,
                    out _ ) )
                buttonHeight = Mathf.Max( buttonHeight,
                    CastModeButtonHeight( tileWidth, label, s, hasIcon: true ) );
        if( count <= 0 )
            buttonHeight = CastModeButtonHeight( tileWidth, _modeLabel, s, hasIcon: false );
        float y = r.y + captionHeight + 4f * s;
        Event ev = Event.current;
        if( count <= 0 )
        {
            var button = new Rect( r.x, y, tileWidth, buttonHeight );
            // Cycling is attempted only on a click, and the label and description are reloaded
            // only when the coordinator reports that it changed the mode.
            if( Tab( ev, button, _modeLabel, true, Accent, s, wrap: true ) &&
                _currentPacks.CycleCastMode( actionId ) )
                _currentPacks.TryGetCastMode( actionId, out _modeLabel,
                    out _modeDescription );
        }
        else
            for( int i = 0; i < count; i++ )
            {
                // Options the coordinator will not describe are skipped, which leaves their grid
                // cell empty.
                if( !_currentPacks.TryGetCastModeOption( actionId, i, out string label,
                        out string icon, out bool selected ) )
                    continue;
                int row = i / columns;
                int column = i % columns;
                var button = new Rect( r.x + column * ( tileWidth + tile ),
                    y + row * ( buttonHeight + tile ), tileWidth, buttonHeight );
                // Clicking the tile already selected does nothing; the mode text is reloaded only
                // after SetCastMode succeeds.
                if( Tab( ev, button, label, selected,
                        selected ? Accent : JournalContextImpl.InkColor, s,
                        JournalIconRequests.Get( icon ), wrap: true, reserveIcon: true )
                    && !selected && _currentPacks.SetCastMode( actionId, i ) )
                    _currentPacks.TryGetCastMode( actionId, out _modeLabel,
                        out _modeDescription );
            }
        // Moves below the button grid by the same amount MeasureCastModeHeight counted.
        y += rows * buttonHeight + tile * ( rows - 1 ) + 4f * s;
        float descriptionHeight = MeasureText( _modeDescription, width, 11, s,
            FontStyle.Normal );
        // A non-empty description takes the place of the hint.
        if( descriptionHeight > 0f )
        {
            Wrapped( new Rect( r.x, y, width, descriptionHeight ), _modeDescription, 11,
                JournalContextImpl.InkColor, s );
            return;
        }
        float hintHeight = MeasureText( _modeHint, width, 11, s, FontStyle.Normal );
        Wrapped( new Rect( r.x, y, width, hintHeight ), _modeHint, 11,
            JournalContextImpl.InkColor, s );
    }

    /// <summary>
    /// Resets the page before it is shown. Usage subscriptions are released first so old
    /// descriptors stop calling back into this page. Translated text is dropped only when the local
    /// player or language changed. Clearing _source and setting _knownAt to -10 makes the next
    /// RefreshCatalog rebuild the catalog, because unscaledTime is never negative, so now minus -10
    /// is always at least 1.
    /// </summary>
    internal void Prepare()
    {
        ReleaseUsage();
        string language = global::Localization.instance != null
            ? global::Localization.instance.GetSelectedLanguage()
            : string.Empty;
        // Comparing object references and language strings means a new Player instance counts as a
        // change even for the same character.
        if( _textPlayer != Player.m_localPlayer || _textLanguage != language )
        {
            _textPlayer = Player.m_localPlayer;
            _textLanguage = language;
            _byId.Clear();
            _names.Clear();
            _descriptions.Clear();
            _rankLines.Clear();
        }
        CommonUiIcons.Preload();
        _manualLoadout = false;
        CancelDrag();
        _selectedLoadoutId = null;
        _source = null;
        _knownAt = -10f;
        _catalog = System.Array.Empty<ActionDescriptor>();
        _inspected = null;
        _detailActionId = null;
        _detailScroll.Reset();
        _scroll = 0f;
    }

    /// <summary>
    /// Clears both a pending and an active drag; called whenever the edited loadout or pack changes
    /// so a drag cannot land in a different pack.
    /// </summary>
    internal void CancelDrag()
    {
        _draggedActionId = null;
        _dragSourceSlot = -1;
        _dragActive = false;
    }

    /// <summary>
    /// A non-empty runtime slot state wins; otherwise the stored assignment for the selected
    /// loadout and pack is used. Slots, SlotOf, Place and swaps all read slots through this method.
    /// </summary>
    private string EffectiveAction( IActionPackCoordinator packs, int slot )
    {
        return packs.TryGetSlotState( _selectedLoadoutId, _selectedPack, slot,
            out ActionSlotState state ) && !state.IsEmpty
            ? state.ActionId
            : packs.GetSlotAssignment( _selectedLoadoutId, _selectedPack, slot );
    }

    /// <summary>
    /// Called once per GUI event. Returns early without drawing anything when the coordinator is
    /// missing or there are no loadouts.
    /// </summary>
    internal void Draw( Player player, Rect area, float s )
    {
        if( !PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetActionPacks(
                out IActionPackCoordinator packs ) )
            return;
        System.Collections.Generic.IReadOnlyList<ActionLoadoutDescriptor> loadouts =
            packs.GetLoadouts();
        if( loadouts == null || loadouts.Count == 0 )
            return;
        // If the coordinator's active loadout is not in the list, the page treats the universal
        // loadout as equipped.
        string equipped = HasLoadout( loadouts, packs.ActiveLoadoutId )
            ? packs.ActiveLoadoutId
            : UniversalLoadoutId;
        bool universal = string.Equals( equipped, UniversalLoadoutId,
            System.StringComparison.Ordinal );
        // The universal loadout has no tab of its own, so its packs stand in for the first loadout
        // that does have one; with no such loadout nothing is drawn.
        string effective = universal ? FirstWeaponLoadout( loadouts ) : equipped;
        if( effective == null )
            return;
        // Selection goes back to the effective loadout unless the user has chosen another loadout
        // that still exists and still has a tab.
        if( !_manualLoadout || !HasLoadout( loadouts, _selectedLoadoutId )
            || !ShowTab( _selectedLoadoutId, equipped ) )
            SelectLoadout( packs, effective, manual: false );
        // Refreshed on every event, but RefreshCatalog returns early for the same list within one
        // second.
        RefreshCatalog( packs, packs.GetAllDescriptors( _selectedLoadoutId ) );
        _currentPacks = packs;

        Event ev = Event.current;
        Vector2 mouse = ev.mousePosition;
        float x = area.x, y = area.y, w = area.width;
        Label( new Rect( x, y, w, 28f * s ), Tr.Get( "journal_packs_title" ), 20,
            FontStyle.Bold, TextAnchor.UpperLeft, JournalContextImpl.InkColor, s );
        y += 30f * s;
        y += Wrapped( new Rect( x, y, w, 0f ), Tr.Get( "journal_packs_desc" ), 12,
            JournalContextImpl.SoftInkColor, s ) + 6f * s;

        // DrawLoadoutTabs returns the y below its label, and it may change _selectedLoadoutId for
        // the rest of this pass.
        y = DrawLoadoutTabs( packs, loadouts, equipped, ev,
            new Rect( x, y, w, 46f * s ), s ) + 6f * s;
        bool manualEditing = !string.Equals( _selectedLoadoutId, equipped,
            System.StringComparison.Ordinal );
        // Picks the status text: no weapon, editing a loadout other than the equipped one, or the
        // equipped one; the first two use red ink.
        string equipmentKey = universal
            ? "journal_pack_no_weapon_short"
            : manualEditing
                ? "journal_pack_other_equipment_short"
                : "journal_pack_in_hand_short";
        Label( new Rect( x, y, w * 0.55f, 26f * s ), Tr.Get( equipmentKey ), 12,
            FontStyle.Italic, TextAnchor.MiddleLeft,
            ( manualEditing || universal ) ? JournalContextImpl.RedInkColor
                : JournalContextImpl.SoftInkColor, s );
        DrawPackTabs( packs, ev, new Rect( x + w * 0.45f, y, w * 0.55f, 26f * s ), s );
        y += 34f * s;

        float gap = 12f * s;
        // Eight equal squares with seven 12-unit gaps, no larger than 104 units and centered.
        // Example at s = 1: w = 900 gives (900 - 84) / 8 = 102 with rowX = x; w = 1000 gives
        // 114.5, capped to 104, so the row is 916 wide and starts 42 in.
        float size = Mathf.Min( ( w - gap * 7f ) / 8f, 104f * s );
        float rowX = x + ( w - ( size * 8f + gap * 7f ) ) / 2f;
        int hoveredSlot = -1;
        for( int slot = 0; slot < Slots; slot++ )
        {
            var r = new Rect( rowX + slot * ( size + gap ), y, size, size );
            // The hovered slot is found before its own DrawSlot call, so it is drawn highlighted
            // in the same pass and HandleDrop can use it afterwards.
            if( r.Contains( mouse ) )
                hoveredSlot = slot;
            DrawSlot( packs, ev, r, slot, hoveredSlot == slot, s );
        }
        y += size + 10f * s;
        Label( new Rect( x, y, w, 22f * s ), Tr.Get( "journal_catalog_title" ), 15,
            FontStyle.Bold, TextAnchor.MiddleLeft, JournalContextImpl.InkColor, s );
        y += 26f * s;
        y += DrawCategoryTabs( ev, new Rect( x, y, w, 22f * s ), s );

        string controls = Tr.Get( "journal_packs_controls" );
        // The footer holds the controls text, plus a 26-unit select hint while nothing is
        // inspected.
        float footerH = MeasureText( controls, w, 12, s, FontStyle.Normal ) + 8f * s;
        if( _inspected == null )
            footerH += 26f * s;
        // The footer sits at the bottom of the area but never rises above the content already laid
        // out.
        float footerTop = Mathf.Max( y, area.yMax - footerH );
        float catalogViewport = Mathf.Max( 0f, footerTop - y - 8f * s );
        // Same column count as DrawCatalog, whose zone has width w: (width - 10 + gap 16) / (cell
        // 76 + gap 16) = 92 per column.
        int columns = Mathf.Max( 1, (int)( ( w - 10f * s + 16f * s ) / ( 92f * s ) ) );
        float catalogContent = Mathf.Ceil( _catalog.Count / (float)columns ) * CatalogRowHeight * s;
        DetailLayout detail = _inspected != null
            ? MeasureDetail( _inspected, w, s )
            : default;
        // The detail panel's height is split from the catalog viewport by JournalPacksLayoutRules
        // from the viewport, catalog content height, wanted panel height (measured height plus 16
        // units of padding), row height and gap; zero means the panel is hidden this pass.
        float detailH = JournalPacksLayoutRules.DetailHeight( catalogViewport,
            catalogContent, detail.TotalHeight + 16f * s, CatalogRowHeight * s, 8f * s,
            _inspected != null );
        float detailTop = footerTop - 8f * s - detailH;
        // The catalog ends 8 units above the detail panel, or 8 units above the footer when there
        // is no panel.
        float catalogH = detailH > 0f ? detailTop - 8f * s : footerTop - 8f * s;
        DrawCatalog( packs, ev, new Rect( x, y, w, Mathf.Max( 0f, catalogH - y ) ), s );
        if( _inspected != null && detailH > 0f )
            DrawDetail( new Rect( x, detailTop, w, detailH ), s );
        if( _inspected == null )
        {
            Label( new Rect( x, footerTop, w, 22f * s ),
                Tr.Get( "journal_packs_select_hint" ), 14, FontStyle.Bold,
                TextAnchor.MiddleLeft, Accent, s );
            footerTop += 26f * s;
        }
        Wrapped( new Rect( x, footerTop, w, Mathf.Max( 0f, area.yMax - footerTop ) ),
            controls, 12, JournalContextImpl.SoftInkColor, s );
        // Covers the footer so a slot can be dragged onto it to be cleared; it also records the
        // rectangle HandleDrop checks.
        DrawRemoveDropArea( new Rect( x, footerTop, w,
            Mathf.Max( 24f * s, area.yMax - footerTop ) ), s );
        // Runs after all drawing so the hovered slot and the remove area are the ones laid out in
        // this pass.
        HandleDrop( packs, ev, hoveredSlot );
        // The ghost icon is drawn last, on top of everything, at 85% opacity and centered on the
        // cursor; GUI.color is set back so later drawing is not tinted.
        if( _dragActive && !string.IsNullOrEmpty( _draggedActionId ) &&
            ev.type == EventType.Repaint )
        {
            float ghost = 46f * s;
            GUI.color = new Color( 1f, 1f, 1f, 0.85f );
            DrawIcon( _draggedActionId,
                new Rect( mouse.x - ghost / 2f, mouse.y - ghost / 2f, ghost, ghost ) );
            GUI.color = Color.white;
        }
    }

    /// <summary>
    /// Always stores the manual flag, so clicking the equipped tab returns to auto-follow even when
    /// that loadout is already selected. A real change clears the drag, inspection, detail scroll,
    /// category filter and catalog scroll, and starts at the coordinator's active pack for that
    /// loadout.
    /// </summary>
    private void SelectLoadout( IActionPackCoordinator packs, string loadoutId,
        bool manual )
    {
        _manualLoadout = manual;
        if( string.Equals( _selectedLoadoutId, loadoutId,
                System.StringComparison.Ordinal ) )
            return;
        CancelDrag();
        _selectedLoadoutId = loadoutId;
        _selectedPack = packs.GetActivePackIndex( loadoutId );
        _inspected = null;
        _detailActionId = null;
        _detailScroll.Reset();
        _categoryIndex = -1;
        _scroll = 0f;
    }

    /// <summary>
    /// Draws one square icon tab per shown loadout, marks the equipped one with a dot, and writes
    /// the selected loadout's name below. Returns the y under that name, or r.y when no tab is
    /// shown.
    /// </summary>
    private float DrawLoadoutTabs(
        IActionPackCoordinator packs,
        System.Collections.Generic.IReadOnlyList<ActionLoadoutDescriptor> loadouts,
        string equipped, Event ev, Rect r, float s )
    {
        int shown = 0;
        for( int i = 0; i < loadouts.Count; i++ )
            if( ShowTab( loadouts[i].LoadoutId, equipped ) )
                shown++;
        if( shown == 0 )
            return r.y;
        float spacing = 4f * s;
        // Tabs are square, as tall as the row unless the width split among shown tabs is smaller.
        float width = Mathf.Min( r.height, ( r.width - ( shown - 1 ) * spacing ) / shown );
        int column = 0;
        string label = null;
        for( int i = 0; i < loadouts.Count; i++ )
        {
            string id = loadouts[ i ].LoadoutId;
            if( !ShowTab( id, equipped ) )
                continue;
            var tab = new Rect( r.x + column++ * ( width + spacing ), r.y, width, width );
            bool selected = string.Equals( id, _selectedLoadoutId,
                System.StringComparison.Ordinal );
            // Both the plain label and the dotted equipped label are cached on first sight of a
            // loadout id.
            if( !_loadoutLabels.ContainsKey( id ) )
                CacheLoadoutLabel( id, loadouts[i].DisplayNameKey );
            bool isEquipped = string.Equals( id, equipped,
                System.StringComparison.Ordinal );
            if( selected )
                label = isEquipped ? _equippedLabels[ id ] : _loadoutLabels[ id ];
            // Choosing the equipped tab clears the manual flag; any other tab sets it.
            if( Tab( ev, tab, string.Empty, selected, Accent, s ) )
                SelectLoadout( packs, id, manual: !isEquipped );
            if( ev.type == EventType.Repaint )
            {
                LoadoutIcons.Draw( id,
                    new Rect( tab.x + 4f * s, tab.y + 4f * s, width - 8f * s,
                        width - 8f * s ), selected || isEquipped ? 1f : 0.55f );
                if( isEquipped )
                    Label( new Rect( tab.x + 3f * s, tab.y, width, 14f * s ), "•", 14,
                        FontStyle.Bold, TextAnchor.UpperLeft, Accent, s );
            }
        }
        float labelY = r.y + width + 2f * s;
        if( label != null )
            Label( new Rect( r.x, labelY, r.width, 18f * s ), label, 13,
                FontStyle.Bold, TextAnchor.MiddleLeft, Accent, s );
        return labelY + 18f * s;
    }

    /// <summary>
    /// A tab is shown for any non-empty loadout id other than the universal one.
    /// </summary>
    private static bool ShowTab( string loadoutId, string equipped )
    {
        return !string.IsNullOrEmpty( loadoutId ) && !string.Equals( loadoutId,
            UniversalLoadoutId, System.StringComparison.Ordinal );
    }

    /// <summary>
    /// Returns the first loadout with a tab, or null when every loadout is universal or has no id.
    /// </summary>
    private static string FirstWeaponLoadout(
        System.Collections.Generic.IReadOnlyList<ActionLoadoutDescriptor>
            loadouts )
    {
        for( int i = 0; i < loadouts.Count; i++ )
            if( ShowTab( loadouts[i].LoadoutId, null ) )
                return loadouts[ i ].LoadoutId;
        return null;
    }

    private void CacheLoadoutLabel( string id, string key )
    {
        string label = Tr.Get( key );
        _loadoutLabels[ id ] = label;
        _equippedLabels[ id ] = "• " + label;
    }

    /// <summary>
    /// Draws numbered pack tabs right-aligned, plus "+" to add a pack while there are fewer than 10
    /// and "−" to remove one while more than one exists. Choosing a tab also makes it the
    /// coordinator's active pack for the loadout.
    /// </summary>
    private void DrawPackTabs( IActionPackCoordinator packs, Event ev, Rect r,
        float s )
    {
        int count = packs.GetPackCount( _selectedLoadoutId );
        // Keeps the selection in range after packs are removed elsewhere; with zero packs it
        // becomes -1.
        if( _selectedPack >= count )
            _selectedPack = count - 1;
        int active = packs.GetActivePackIndex( _selectedLoadoutId );
        float width = Mathf.Min( 34f * s, ( r.width - 33f * s ) / 12f );
        // Starts far enough left that the number tabs plus the optional "+" and "−" end at the
        // right edge. Example: 3 packs gives 3 + 1 + 1 = 5 buttons.
        float x = r.xMax - ( count + ( count < 10 ? 1 : 0 ) + ( count > 1 ? 1 : 0 ) ) *
                  ( width + 3f * s );
        for( int i = 0; i < count; i++ )
        {
            var tab = new Rect( x, r.y, width, r.height );
            bool sel = i == _selectedPack;
            // The coordinator's active pack gets a trailing asterisk; InvariantCulture keeps the
            // digits the same in every locale.
            if( Tab( ev, tab, ( i + 1 ).ToString(
                        System.Globalization.CultureInfo.InvariantCulture )
                    + ( i == active ? "*" : "" ), sel, sel ? Accent : JournalContextImpl.InkColor, s ) )
            {
                CancelDrag();
                _selectedPack = i;
                packs.SetActivePackIndex( _selectedLoadoutId, i );
            }
            x += width + 3f * s;
        }
        if( count < 10 )
        {
            if( Tab( ev, new Rect( x, r.y, width, r.height ), "+", false,
                    JournalContextImpl.GoldInkColor, s ) &&
                packs.AddPack( _selectedLoadoutId ) )
            {
                CancelDrag();
                // The new pack gets index count, the old number of packs, and is selected only
                // when AddPack succeeds.
                _selectedPack = count;
                packs.SetActivePackIndex( _selectedLoadoutId, _selectedPack );
            }
            x += width + 3f * s;
        }
        if( count <= 1 )
            return;
        if( Tab( ev, new Rect( x, r.y, width, r.height ), "−", false,
                JournalContextImpl.RedInkColor, s ) &&
            packs.RemovePack( _selectedLoadoutId, _selectedPack ) )
        {
            CancelDrag();
            // After a removal the selection follows the coordinator's active index, not the
            // removed position.
            _selectedPack = packs.GetActivePackIndex( _selectedLoadoutId );
        }
    }

    /// <summary>
    /// Draws one pack slot and handles clicks on it: right click clears a filled slot, left click
    /// selects the slot, inspects its action and starts a pending drag so it can be moved or
    /// swapped.
    /// </summary>
    private void DrawSlot( IActionPackCoordinator packs, Event ev, Rect r, int slot,
        bool hovered, float s )
    {
        string action = EffectiveAction( packs, slot );
        bool filled = !string.IsNullOrEmpty( action );
        bool selected = slot == _selectedSlot;
        bool target = _dragActive && hovered;
        if( ev.type == EventType.Repaint )
        {
            // Only during an active drag does the hovered slot turn into a light drop target with
            // a thicker border.
            JournalContextImpl.DrawRect( r, target ? new Color( 0.78f, 0.66f, 0.44f ) : SlotWood );
            Border( r, ( selected || target ? 3f : 2f ) * s,
                target ? DropTarget : selected ? SlotGold : Bronze );
            if( filled )
            {
                DrawIcon( action, new Rect( r.x + 8f * s, r.y + 8f * s,
                    r.width - 16f * s, r.height - 16f * s ) );
                // Mode and resource markers appear only for actions whose descriptor is in the
                // catalog cache.
                if( _byId.TryGetValue( action, out ActionDescriptor chosenDescriptor ) )
                {
                    var icon = JournalIconRequests.Get( CastModeIcons.GetModeIconId( packs, chosenDescriptor ) );
                    if( icon != null )
                        GUI.DrawTexture( new Rect( r.x + 3f * s, r.yMax - 18f * s, 15f * s,
                            15f * s ), icon, ScaleMode.ScaleToFit );
                    if( chosenDescriptor.ShowResourceMarker && CastModeIcons.RequiresTouki( chosenDescriptor ) )
                    {
                        var resource = JournalIconRequests.Get( "modo_toki" );
                        if( resource != null )
                            GUI.DrawTexture( new Rect( r.xMax - 18f * s, r.y + 3f * s,
                                15f * s, 15f * s ), resource,
                                ScaleMode.ScaleToFit );
                    }
                }
            }
            else
                Label( r, "+", 20, FontStyle.Normal, TextAnchor.MiddleCenter,
                    selected ? Bronze : new Color( 0.45f, 0.32f, 0.16f, 0.8f ), s );
            DrawSlotNumber( new Rect( r.x + 4f * s, r.y + 4f * s, 24f * s, 24f * s ),
                slot, s );
        }
        if( !hovered )
            return;
        // Clearing the selected slot also closes its detail panel; other slots leave the
        // inspection alone.
        if( ev.type == EventType.MouseDown && ev.button == 1 && filled )
        {
            packs.ClearSlot( _selectedLoadoutId, _selectedPack, slot );
            if( _selectedSlot == slot )
                _inspected = null;
            ev.Use();
        }
        else if( ev.type == EventType.MouseDown && ev.button == 0 )
        {
            _selectedSlot = slot;
            // An empty slot, or an action missing from the cache, clears the inspection.
            _inspected = filled && _byId.TryGetValue( action, out var descriptor )
                ? descriptor
                : null;
            if( filled )
                BeginDrag( action, slot, GUIUtility.GUIToScreenPoint( ev.mousePosition ) );
            ev.Use();
        }
    }

    private static void DrawSlotNumber( Rect rect, int slot, float scale )
    {
        JournalContextImpl.DrawRect( rect, Accent );
        Label( rect, ( slot + 1 ).ToString( System.Globalization.CultureInfo.InvariantCulture ),
            16, FontStyle.Bold, TextAnchor.MiddleCenter, new Color( 1f, 0.95f, 0.8f ),
            scale );
    }

    /// <summary>
    /// Draws the catalog as a scrolling grid inside zone and handles wheel scrolling and picking. A
    /// press on an entry inspects it and, unless it is locked by a requirement, starts a pending
    /// drag from slot -1. Zones shorter than 40 units draw nothing.
    /// </summary>
    private void DrawCatalog( IActionPackCoordinator packs, Event ev, Rect zone,
        float s )
    {
        _currentPacks = packs;
        if( zone.height < 40f * s )
            return;
        if( _catalog.Count == 0 )
        {
            Label( zone, Tr.Get( "journal_packs_none" ), 13, FontStyle.Italic,
                TextAnchor.MiddleCenter, JournalContextImpl.SoftInkColor, s );
            return;
        }
        float cell = 76f * s;
        float gap = 16f * s;
        float label = 38f * s;
        float row = cell + label + 6f * s;
        // Each item gets an equal share of the width minus 10 units for the scroll bar; the icon
        // cell is centered in that share.
        int columns = Mathf.Max( 1, (int)( ( zone.width - 10f * s + gap ) / ( cell + gap ) ) );
        float itemWidth = ( zone.width - 10f * s ) / columns;
        float content = Mathf.Ceil( _catalog.Count / (float)columns ) * row;
        float maxScroll = Mathf.Max( 0f, content - zone.height );
        if( ev.type == EventType.ScrollWheel && zone.Contains( ev.mousePosition ) )
        {
            // Each wheel unit scrolls 22 units; the event is used so nothing behind the catalog
            // also scrolls.
            _scroll = Mathf.Clamp( _scroll + ev.delta.y * 22f * s, 0f, maxScroll );
            ev.Use();
        }
        // Clamped again on every event because filtering or resizing can shrink the content under
        // the stored offset.
        _scroll = Mathf.Clamp( _scroll, 0f, maxScroll );
        if( maxScroll > 0f && ev.type == EventType.Repaint )
        {
            var track = new Rect( zone.xMax - 4f * s, zone.y, 3f * s, zone.height );
            JournalContextImpl.DrawRect( track, new Color( 0.3f, 0.2f, 0.1f, 0.15f ) );
            // Thumb length is viewport squared over content, at least 24 units, and moves over the
            // free track length in step with the scroll offset.
            float thumb = Mathf.Max( 24f * s, zone.height * zone.height / content );
            JournalContextImpl.DrawRect( new Rect( track.x, zone.y + ( zone.height - thumb ) * ( _scroll / maxScroll ),
                track.width, thumb ), Bronze );
        }
        // Inside the group, coordinates and ev.mousePosition are relative to zone, so item
        // rectangles and hit tests use local positions; the finally block always closes the group.
        GUI.BeginGroup( zone );
        try
        {
            Vector2 mouse = ev.mousePosition;
            for( int i = 0; i < _catalog.Count; i++ )
            {
                ActionDescriptor d = _catalog[ i ];
                float rx = ( i % columns ) * itemWidth;
                float ry = ( i / columns ) * row - _scroll;
                // Rows entirely above or below the viewport are skipped.
                if( ry + row < 0 || ry > zone.height )
                    continue;
                var r = new Rect( rx + ( itemWidth - cell ) / 2f, ry, cell, cell );
                var hit = new Rect( rx, ry, itemWidth, row );
                bool hovered = hit.Contains( mouse );
                if( ev.type == EventType.Repaint )
                {
                    JournalContextImpl.DrawRect( r, SlotWood );
                    Border( r, 2f * s, hovered ? SlotGold : Bronze );
                    // An entry with a requirement text is locked: its icon is drawn at 35% alpha
                    // with a lock on top, and it cannot be dragged.
                    bool locked = _requirements.ContainsKey( d.ActionId );
                    Color previous = GUI.color;
                    if( locked )
                        GUI.color = LockedTint;
                    DrawIcon( d.ActionId, new Rect( r.x + 5f * s, r.y + 5f * s,
                        cell - 10f * s, cell - 10f * s ) );
                    GUI.color = previous;
                    if( locked )
                        JournalIcons.Draw( "locked",
                            new Rect( r.x + cell * 0.3f, r.y + cell * 0.3f,
                                cell * 0.4f, cell * 0.4f ) );
                    // Shows the number of the slot in the current pack that already holds this
                    // action.
                    int usedIn = SlotOf( d.ActionId );
                    if( usedIn >= 0 )
                        DrawSlotNumber( new Rect( r.x + 3f * s, r.y + 3f * s, 24f * s,
                            24f * s ), usedIn, s );
                    var mode = JournalIconRequests.Get( CastModeIcons.GetModeIconId( packs, d ) );
                    if( mode != null )
                        GUI.DrawTexture( new Rect( r.x + 2f * s, r.yMax - 16f * s,
                            14f * s, 14f * s ), mode, ScaleMode.ScaleToFit );
                    if( d.ShowResourceMarker && CastModeIcons.RequiresTouki( d ) )
                    {
                        var resource = JournalIconRequests.Get( "modo_toki" );
                        if( resource != null )
                            GUI.DrawTexture( new Rect( r.xMax - 16f * s, r.y + 2f * s,
                                14f * s, 14f * s ), resource,
                                ScaleMode.ScaleToFit );
                    }
                    // _names has an entry for every catalog action because AddCatalogDescriptor
                    // fills it before a descriptor enters _known.
                    Wrapped( new Rect( rx + 2f * s, ry + cell + 3f * s, itemWidth - 4f * s, label ),
                        _names[ d.ActionId ], 12, JournalContextImpl.InkColor, s,
                        TextAnchor.UpperCenter );
                }
                if( hovered && ev.type == EventType.MouseDown && ev.button == 0 )
                {
                    _inspected = d;
                    if( !_requirements.ContainsKey( d.ActionId ) )
                        BeginDrag( d.ActionId, -1,
                            GUIUtility.GUIToScreenPoint( mouse ) );
                    ev.Use();
                }
            }
        }
        finally
        {
            GUI.EndGroup();
        }
    }

    /// <summary>
    /// Category icon per category key, including null for keys without one, so each key is resolved
    /// once.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, Texture2D>
        _categoryIcons = new System.Collections.Generic.Dictionary<string, Texture2D>(
            System.StringComparer.Ordinal );
    /// <summary>
    /// Cached tab widths; index 0 is the "all" tab and index i + 1 is category i.
    /// </summary>
    private readonly System.Collections.Generic.List<float> _tabWidths =
        new System.Collections.Generic.List<float>();
    private string _allLabel;

    /// <summary>
    /// Draws filter tabs for the catalog's categories, wrapping to new rows, and returns the height
    /// used. Hidden, with zero height, when there are fewer than two categories. A click on an
    /// unselected tab changes the filter, resets scroll and rebuilds the filtered list.
    /// </summary>
    private float DrawCategoryTabs( Event ev, Rect r, float s )
    {
        if( _categories.Count < 2 )
            return 0f;
        _allLabel ??= Tr.Get( "journal_filter_all" );
        // Widths are measured again when the number of categories or the UI scale changes.
        if( _tabWidths.Count != _categories.Count + 1 || !Mathf.Approximately( _tabScale, s ) )
        {
            _tabWidths.Clear();
            _tabScale = s;
            var style = Style( 14, FontStyle.Bold, TextAnchor.MiddleCenter, Accent, s, false );
            for( int i = -1; i < _categories.Count; i++ )
            {
                Measure.text = i < 0 ? _allLabel : _categoryLabels[ i ];
                // A tab with an icon gets extra width equal to the row height for it.
                float iconWidth = i >= 0 && CategoryIcon( _categories[ i ] ) != null ? r.height : 0f;
                _tabWidths.Add( style.CalcSize( Measure ).x + 26f * s + iconWidth );
            }
        }
        float gap = 4f * s;
        float tx = r.x;
        float ty = r.y;
        float h = r.height;
        // -2 means no click, since -1 is the valid "all" choice.
        int choose = -2;
        for( int i = -1; i < _categories.Count; i++ )
        {
            string label = i < 0 ? _allLabel : _categoryLabels[ i ];
            float width = Mathf.Min( r.width, _tabWidths[ i + 1 ] );
            // Wraps to a new row when the tab would pass the right edge, but never for the first
            // tab in a row, so a tab wider than the row still gets placed.
            if( tx > r.x && tx + width > r.xMax )
            {
                tx = r.x;
                ty += h + gap;
            }
            bool on = i == _categoryIndex;
            var icon = i >= 0 ? CategoryIcon( _categories[ i ] ) : null;
            if( Tab( ev, new Rect( tx, ty, width, h ), label, on,
                    on ? Accent : JournalContextImpl.InkColor,
                    s, icon )
                && !on )
                choose = i;
            tx += width + gap;
        }
        if( choose > -2 )
        {
            _categoryIndex = choose;
            _scroll = 0f;
            ApplyFilter();
        }
        // Height of all rows used plus two gaps. Example: one row of height h gives h + 2 * gap.
        return ty + h + gap * 2f - r.y;
    }

    /// <summary>
    /// Finds an icon from the part of the key starting at "school_", minus a trailing "_short".
    /// Example: "cat_school_fire_short" requests "school_fire". Keys without "school_" cache null.
    /// </summary>
    private Texture2D CategoryIcon( string key )
    {
        if( string.IsNullOrEmpty( key ) )
            return null;
        if( _categoryIcons.TryGetValue( key, out Texture2D icon ) )
            return icon;
        icon = null;
        int index = key.IndexOf( "school_", System.StringComparison.Ordinal );
        if( index >= 0 )
        {
            string id = key.Substring( index );
            if( id.EndsWith( "_short", System.StringComparison.Ordinal ) )
                id = id.Substring( 0, id.Length - "_short".Length );
            icon = JournalIconRequests.Get( id );
        }
        _categoryIcons[ key ] = icon;
        return icon;
    }

    /// <summary>
    /// Rebuilds the category list from _known in first-seen order, then fills _filtered. With "all"
    /// selected (-1) entries are grouped by category, with uncategorized entries at the end; with
    /// one category selected only its entries remain. Example: A(x), B(none), C(y), D(x) under
    /// "all" gives A, D, C, B.
    /// </summary>
    private void ApplyFilter()
    {
        _categories.Clear();
        _categoryLabels.Clear();
        _tabWidths.Clear();
        for( int i = 0; i < _known.Count; i++ )
        {
            string key = _known[ i ].CategoryKey;
            if( string.IsNullOrEmpty( key ) || _categories.Contains( key ) )
                continue;
            // Category labels are translated once per key and kept across rebuilds.
            if( !_categoryNames.TryGetValue( key, out string label ) )
                _categoryNames[ key ] = label = Tr.Get( key );
            _categories.Add( key );
            _categoryLabels.Add( label );
        }
        // Falls back to "all" when the chosen category is gone or when fewer than two categories
        // remain, since the tabs are then hidden.
        if( _categoryIndex >= _categories.Count )
            _categoryIndex = -1;
        if( _categoryIndex >= 0 && _categories.Count < 2 )
            _categoryIndex = -1;
        _filtered.Clear();
        for( int c = 0; c < _categories.Count; c++ )
            if( _categoryIndex < 0 || c == _categoryIndex )
                for( int i = 0; i < _known.Count; i++ )
                    if( string.Equals( _known[ i ].CategoryKey, _categories[ c ],
                            System.StringComparison.Ordinal ) )
                        _filtered.Add( _known[ i ] );
        if( _categoryIndex < 0 )
            for( int i = 0; i < _known.Count; i++ )
                if( string.IsNullOrEmpty( _known[ i ].CategoryKey ) )
                    _filtered.Add( _known[ i ] );
        // _catalog now points at _filtered, so the next ApplyFilter changes it in place.
        _catalog = _filtered;
    }

    /// <summary>
    /// Returns the first slot of the current pack that holds the action, or -1; also -1 before any
    /// coordinator has been stored.
    /// </summary>
    private int SlotOf( string actionId )
    {
        if( _currentPacks == null )
            return -1;
        for( int i = 0; i < Slots; i++ )
            if( string.Equals( EffectiveAction( _currentPacks, i ), actionId,
                    System.StringComparison.Ordinal ) )
                return i;
        return -1;
    }

    /// <summary>
    /// Gives the wrapped height of text at a width of at least 1; empty or null text gives 0. It
    /// uses the shared style and Measure content, so their settings change with each call.
    /// </summary>
    private static float MeasureText( string text, float width, int size, float s,
        FontStyle font = FontStyle.Normal )
    {
        if( string.IsNullOrEmpty( text ) )
            return 0f;
        GUIStyle style = Style( size, font, TextAnchor.UpperLeft,
            JournalContextImpl.InkColor, s, true );
        Measure.text = text;
        return style.CalcHeight( Measure, Mathf.Max( 1f, width ) );
    }

    /// <summary>
    /// Measures every block of the detail panel for a content width of width - 40 units, matching
    /// DrawDetail's inner width minus its 16-unit scroll margin. It also loads _modeLabel and
    /// _modeDescription through TryGetCastMode, which DrawCastMode then uses.
    /// </summary>
    private DetailLayout MeasureDetail( ActionDescriptor d, float width, float s )
    {
        float inner = Mathf.Max( 1f, width - 40f * s );
        var layout = new DetailLayout();
        // Header and description sit side by side once the content is at least 420 units wide.
        // Example at s = 1 with width 800: inner 760, header block 304 clamped to 300, title width
        // 224, body width 760 - 300 - 12 = 448.
        bool side = inner >= 420f * s;
        layout.HeaderBlockWidth = side
            ? Mathf.Clamp( inner * 0.4f, 220f * s, 300f * s )
            : 0f;
        float title = Mathf.Max( 1f, ( side ? layout.HeaderBlockWidth : inner ) - 76f * s );
        layout.NameHeight = MeasureText( _names[ d.ActionId ], title, 15, s, FontStyle.Bold );
        layout.RequirementHeight = _requirements.TryGetValue( d.ActionId, out string requirement )
            ? MeasureText( requirement, title, 12, s, FontStyle.Normal ) + 4f * s
            : 0f;
        // The header is at least 64 units, the icon's height, and also holds the name, an optional
        // 22-unit rank line and the requirement.
        layout.HeaderHeight = Mathf.Max( 64f * s, layout.NameHeight +
            ( _rankLines.ContainsKey( d.ActionId ) ? 22f * s : 0f ) + layout.RequirementHeight );
        float bodyWidth = side ? Mathf.Max( 1f, inner - layout.HeaderBlockWidth - 12f * s ) : inner;
        layout.DescriptionHeight = MeasureText( _descriptions[ d.ActionId ], bodyWidth, 13, s,
            FontStyle.Normal );
        layout.FactsHeight = JournalUsageRow.MeasureHeight( d.ActionId, inner, s );
        // ModeHeight stays 0 when the coordinator gives no cast mode, so DrawDetail leaves out the
        // mode block.
        if( _currentPacks != null && _currentPacks.TryGetCastMode( d.ActionId, out _modeLabel,
                out _modeDescription ) )
            layout.ModeHeight = MeasureCastModeHeight( d.ActionId, inner, s );
        float body = side ? Mathf.Max( layout.HeaderHeight, layout.DescriptionHeight )
            : layout.HeaderHeight + 12f * s + layout.DescriptionHeight;
        // The 28 units include the 12-unit gap after the body and the 8-unit gap after the facts
        // that DrawDetail uses.
        layout.TotalHeight = body + layout.FactsHeight + layout.ModeHeight + 28f * s;
        return layout;
    }

    /// <summary>
    /// Scroll state of the detail panel, reset whenever a different action is inspected.
    /// </summary>
    private readonly JournalScroll _detailScroll = new();

    /// <summary>
    /// Draws the inspected action's icon, name, rank, requirement, description, usage facts and
    /// cast-mode block in a scrolling panel. It measures again with MeasureDetail each pass so the
    /// drawn positions match the measured heights.
    /// </summary>
    private void DrawDetail( Rect panel, float s )
    {
        ActionDescriptor d = _inspected;
        if( d == null )
            return;
        if( Event.current.type == EventType.Repaint )
        {
            JournalContextImpl.DrawRect( panel, new Color( 0.4f, 0.27f, 0.12f, 0.06f ) );
            Border( panel, Mathf.Max( 1f, s ), new Color( 0.68f, 0.53f, 0.32f, 0.65f ) );
        }
        var inner = new Rect( panel.x + 12f * s, panel.y + 8f * s,
            panel.width - 24f * s, panel.height - 16f * s );
        DetailLayout layout = MeasureDetail( d, panel.width, s );
        float dimension = Mathf.Max( 1f, inner.width - 16f * s );
        if( _detailActionId != d.ActionId )
        {
            _detailActionId = d.ActionId;
            _detailScroll.Reset();
        }
        // Input is handled before the group begins, in the panel's own coordinates.
        _detailScroll.HandleInput( inner, layout.TotalHeight, s, false );
        GUI.BeginGroup( inner );
        try
        {
            // Content starts at minus the scroll offset; the group clips whatever scrolls outside
            // inner.
            float y = -_detailScroll.Offset;
            bool side = layout.HeaderBlockWidth > 0f;
            float textLeft = 76f * s;
            float titleWidth = Mathf.Max( 1f, ( side
                ? layout.HeaderBlockWidth
                : dimension ) - textLeft );
            if( Event.current.type == EventType.Repaint )
                DrawIcon( d.ActionId, new Rect( 0, y, 64f * s, 64f * s ) );
            var name = Style( 15, FontStyle.Bold, TextAnchor.UpperLeft, Accent, s, true );
            if( Event.current.type == EventType.Repaint )
                GUI.Label( new Rect( textLeft, y, titleWidth,
                    layout.NameHeight ),
                    _names[ d.ActionId ], name );
            float nameBlock = y + layout.NameHeight;
            if( _rankLines.TryGetValue( d.ActionId, out string rank ) )
            {
                Label( new Rect( textLeft, nameBlock, titleWidth, 22f * s ), rank, 12,
                    FontStyle.Italic, TextAnchor.MiddleLeft,
                    JournalContextImpl.GoldInkColor, s );
                nameBlock += 22f * s;
            }
            if( _requirements.TryGetValue( d.ActionId, out string requirement ) )
                Wrapped( new Rect( textLeft, nameBlock, titleWidth,
                        layout.RequirementHeight ), requirement, 12, RequirementInk,
                    s, TextAnchor.UpperLeft );
            // In side mode the description starts 12 units right of the header block at the same
            // y, and the section height is the larger of the two.
            if( side )
            {
                float bodyX = layout.HeaderBlockWidth + 12f * s;
                Wrapped( new Rect( bodyX, y, Mathf.Max( 1f, dimension - bodyX ),
                        layout.DescriptionHeight ),
                    _descriptions[ d.ActionId ], 13, JournalContextImpl.InkColor, s,
                    TextAnchor.UpperLeft );
                y += Mathf.Max( layout.HeaderHeight, layout.DescriptionHeight ) + 12f * s;
            }
            else
            {
                y += layout.HeaderHeight + 12f * s;
                Wrapped( new Rect( 0, y, dimension, layout.DescriptionHeight ),
                    _descriptions[ d.ActionId ], 13, JournalContextImpl.InkColor, s,
                    TextAnchor.UpperLeft );
                y += layout.DescriptionHeight + 12f * s;
            }
            JournalUsageRow.Draw( d.ActionId, d.Usage,
                new Rect( 0f, y, dimension, layout.FactsHeight ), s );
            y += layout.FactsHeight + 8f * s;
            // The mode block gets exactly the height MeasureCastModeHeight reported for this
            // width.
            if( layout.ModeHeight > 0f )
                DrawCastMode( d.ActionId, new Rect( 0f, y, dimension, layout.ModeHeight ), s );
        }
        finally
        {
            GUI.EndGroup();
        }
        // The scroll bar is drawn after the group ends so it is not clipped or offset by the
        // content.
        _detailScroll.DrawBar( inner, layout.TotalHeight, s );
    }

    /// <summary>
    /// Slot a drag started from, or -1 for a drag from the catalog or no drag.
    /// </summary>
    private int _dragSourceSlot = -1;
    /// <summary>
    /// Translated name per action id, filled in AddCatalogDescriptor and cleared by Prepare on a
    /// player or language change.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, string> _names =
        new System.Collections.Generic.Dictionary<string, string>(
            System.StringComparer.Ordinal );
    private readonly System.Collections.Generic.Dictionary<string, string> _descriptions =
        new System.Collections.Generic.Dictionary<string, string>(
            System.StringComparer.Ordinal );
    /// <summary>
    /// Latest descriptor per action id; a different instance for the same id refreshes the cached
    /// text.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, ActionDescriptor> _byId =
        new System.Collections.Generic.Dictionary<string, ActionDescriptor>(
            System.StringComparer.Ordinal );
    /// <summary>
    /// Plain and dot-prefixed names per loadout id, filled together by CacheLoadoutLabel.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, string> _loadoutLabels =
        new System.Collections.Generic.Dictionary<string, string>(
            System.StringComparer.Ordinal );
    private readonly System.Collections.Generic.Dictionary<string, string> _equippedLabels =
        new System.Collections.Generic.Dictionary<string, string>(
            System.StringComparer.Ordinal );
    /// <summary>
    /// Category keys and labels in matching order, rebuilt by ApplyFilter.
    /// </summary>
    private readonly System.Collections.Generic.List<string> _categories =
        new System.Collections.Generic.List<string>();
    private readonly System.Collections.Generic.List<string> _categoryLabels =
        new System.Collections.Generic.List<string>();
    private readonly System.Collections.Generic.List<ActionDescriptor> _filtered =
        new System.Collections.Generic.List<ActionDescriptor>();
    private readonly System.Collections.Generic.Dictionary<string, string> _categoryNames =
        new System.Collections.Generic.Dictionary<string, string>(
            System.StringComparer.Ordinal );
    private readonly System.Collections.Generic.Dictionary<string, string> _rankLines =
        new System.Collections.Generic.Dictionary<string, string>(
            System.StringComparer.Ordinal );
    /// <summary>
    /// Index into _categories of the active filter; -1 means all.
    /// </summary>
    private int _categoryIndex = -1;

    /// <summary>
    /// Catalog descriptors after removing unknown actions without requirements and repeated ids, in
    /// source order.
    /// </summary>
    private readonly System.Collections.Generic.List<ActionDescriptor> _known =
        new System.Collections.Generic.List<ActionDescriptor>();
    /// <summary>
    /// Time of the last catalog build; setting it to -10 makes the next refresh rebuild.
    /// </summary>
    private float _knownAt = -10f;

    /// <summary>
    /// Requirement text per action that is listed but not yet known; an entry here marks the action
    /// as locked.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, string> _requirements =
        new System.Collections.Generic.Dictionary<string, string>();

    private static readonly UnityEngine.Color Accent = new Color( 0.15f, 0.34f, 0.32f );
    private static readonly UnityEngine.Color SlotGold = new Color( 1.00f, 0.82f, 0.48f );
    private static readonly UnityEngine.Color SlotWood = new Color( 0.86f, 0.78f, 0.60f );
    private static readonly UnityEngine.Color Bronze = new Color( 0.55f, 0.37f, 0.17f );
    private static readonly UnityEngine.Color SlotVeil = new Color( 0.38f, 0.25f, 0.12f, 0.08f );
    private static readonly UnityEngine.Color DropTarget = new Color( 0.25f, 0.75f, 0.66f );
    /// <summary>
    /// Shared content reused by every text measurement and wrapped label.
    /// </summary>
    private static readonly GUIContent Measure = new();
    private static readonly Color LockedTint = new( 1f, 1f, 1f, 0.35f );
    private static readonly Color RequirementInk = new( 0.62f, 0.16f, 0.10f, 1f );
    private const string UniversalLoadoutId = "universal";
    /// <summary>
    /// Descriptors whose UsageChanged event this page has subscribed to; the set stops double
    /// subscription.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<ActionDescriptor> _observedUsage =
        new System.Collections.Generic.HashSet<ActionDescriptor>();

    private float _tabScale;

    /// <summary>
    /// Coordinator from the latest Draw or DrawCatalog, used by methods that get no coordinator
    /// argument.
    /// </summary>
    private IActionPackCoordinator _currentPacks;
    private System.Collections.Generic.IReadOnlyList<ActionDescriptor> _source;
    /// <summary>
    /// One style shared by all text, reconfigured by every Style call.
    /// </summary>
    private static GUIStyle _style;
    /// <summary>
    /// Footer rectangle from the latest Draw, checked by HandleDrop for a drop that removes.
    /// </summary>
    private Rect _removeDropArea;
    private string _removeDropLabel;

    /// <summary>
    /// Rebuilds the known list, requirements and filter from the coordinator's descriptors. The
    /// same list instance is reused for up to one second; a new instance, an expired timer or a
    /// usage change rebuilds at once. A null list empties the catalog.
    /// </summary>
    private void RefreshCatalog( IActionPackCoordinator packs,
        System.Collections.Generic.IReadOnlyList<ActionDescriptor> descriptors )
    {
        if( descriptors == null )
        {
            _source = null;
            _catalog = System.Array.Empty<ActionDescriptor>();
            return;
        }
        float now = UnityEngine.Time.unscaledTime;
        if( ReferenceEquals( _source, descriptors ) && now - _knownAt < 1f
            && _catalog != null )
            return;
        _source = descriptors;
        _knownAt = now;
        _known.Clear();
        _requirements.Clear();
        // Requirements are cleared first so actions learned since the last build lose their lock.
        for( int i = 0; i < descriptors.Count; i++ )
            AddCatalogDescriptor( packs, descriptors[ i ] );
        ApplyFilter();
    }

    /// <summary>
    /// Adds one descriptor to the catalog and refreshes its cached text. Known actions carry no
    /// requirement; unknown actions appear only when the coordinator gives a requirement text. The
    /// first descriptor for an action id wins within a build.
    /// </summary>
    private void AddCatalogDescriptor( IActionPackCoordinator packs,
        ActionDescriptor d )
    {
        if( d == null )
            return;
        string requirement = packs.IsActionKnown( d.ActionId )
            ? null
            : packs.GetActionRequirement( d.ActionId );
        if( !packs.IsActionKnown( d.ActionId ) && string.IsNullOrEmpty( requirement ) )
            return;
        for( int i = 0; i < _known.Count; i++ )
            if( string.Equals( _known[i].ActionId, d.ActionId,
                    System.StringComparison.Ordinal ) )
                return;
        if( requirement != null )
            _requirements[ d.ActionId ] = requirement;
        else
            _requirements.Remove( d.ActionId );
        _known.Add( d );
        // Every catalog descriptor is observed, so usage changes reach the facts row and force a
        // catalog rebuild.
        ObserveUsage( d );
        // Text caches are rebuilt only when the descriptor instance for this id is new.
        if( _byId.TryGetValue( d.ActionId, out ActionDescriptor current ) &&
            ReferenceEquals( current, d ) )
            return;
        _byId[ d.ActionId ] = d;
        _names[ d.ActionId ] = Tr.Get( d.DisplayNameKey );
        // A missing description key caches an empty string, so lookups in the detail panel still
        // find an entry.
        _descriptions[ d.ActionId ] = string.IsNullOrEmpty( d.DescriptionKey )
            ? string.Empty : Tr.Get( d.DescriptionKey );
        JournalUsageRow.Prepare( d.ActionId, d.Usage );
        if( !string.IsNullOrEmpty( d.RankKey ) )
            _rankLines[ d.ActionId ] = string.Format( Tr.Get( "journal_required_rank" ),
                Tr.Get( d.RankKey ) );
    }

    /// <summary>
    /// Looks up the descriptor's own icon asset first, then an icon named by the action id, and
    /// draws the lock icon when neither exists.
    /// </summary>
    private void DrawIcon( string actionId, Rect r )
    {
        if( string.IsNullOrEmpty( actionId ) )
            return;
        Texture2D icon = null;
        if( _byId.TryGetValue( actionId, out ActionDescriptor descriptor ) &&
            !string.IsNullOrEmpty( descriptor.IconAssetId ) )
            icon = JournalIconRequests.Get( descriptor.IconAssetId );
        if( icon == null )
            icon = JournalIconRequests.Get( actionId );
        if( icon != null )
            GUI.DrawTexture( r, icon, ScaleMode.ScaleToFit );
        else
            JournalIcons.Draw( "locked", r );
    }

    /// <summary>
    /// Draws a tab button on repaint and returns true for a left-button press inside it, using the
    /// event so later controls ignore it. Icons get 32 units when text wraps, or the row height
    /// minus 4 otherwise.
    /// </summary>
    private static bool Tab( Event ev, Rect r, string text, bool selected, Color ink, float s,
        Texture2D icon = null, bool wrap = false, bool reserveIcon = false )
    {
        bool hovered = r.Contains( ev.mousePosition );
        if( ev.type == EventType.Repaint )
        {
            JournalContextImpl.DrawRect( r, selected ? new Color( 0.13f, 0.38f, 0.34f, 0.15f ) :
                hovered ? new Color( 1f, 0.75f, 0.35f, 0.12f ) : SlotVeil );
            Border( r, Mathf.Max( 1f, s ), selected ? Accent : hovered ? Bronze :
                new Color( 0.4f, 0.32f, 0.2f, 0.6f ) );
            Rect text_rect = r;
            if( icon != null || reserveIcon )
            {
                float iconSize = wrap ? 32f * s : r.height - 4f * s;
                if( icon != null )
                    GUI.DrawTexture( new Rect( r.x + 6f * s, r.y + 2f * s, iconSize,
                        iconSize ), icon, ScaleMode.ScaleToFit );
                // With reserveIcon the text moves right even when the icon is null, which keeps
                // labels lined up across a grid.
                text_rect = new Rect( r.x + iconSize + 6f * s, r.y,
                    r.width - iconSize - 6f * s, r.height );
            }
            if( wrap )
                GUI.Label( text_rect, text, Style( 14, selected ? FontStyle.Bold : FontStyle.Normal,
                    TextAnchor.MiddleCenter, ink, s, true ) );
            else
                Label( text_rect, text, 14, selected ? FontStyle.Bold : FontStyle.Normal,
                    TextAnchor.MiddleCenter, ink, s );
        }
        if( hovered && ev.type == EventType.MouseDown && ev.button == 0 )
        {
            ev.Use();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Draws four strips of thickness g along the inside of the rectangle's edges.
    /// </summary>
    private static void Border( Rect r, float g, Color c )
    {
        JournalContextImpl.DrawRect( new Rect( r.x, r.y, r.width, g ), c );
        JournalContextImpl.DrawRect( new Rect( r.x, r.yMax - g, r.width, g ), c );
        JournalContextImpl.DrawRect( new Rect( r.x, r.y, g, r.height ), c );
        JournalContextImpl.DrawRect( new Rect( r.xMax - g, r.y, g, r.height ), c );
    }

    /// <summary>
    /// Gives the display name key of the matching loadout, or the universal key when none matches.
    /// </summary>
    private static string LoadoutNameKey(
        System.Collections.Generic.IReadOnlyList<ActionLoadoutDescriptor> loadouts,
        string loadoutId )
    {
        for( int i = 0; i < loadouts.Count; i++ )
            if( string.Equals( loadouts[ i ].LoadoutId, loadoutId,
                    System.StringComparison.Ordinal ) )
                return loadouts[ i ].DisplayNameKey;
        return "action_loadout_universal";
    }

    /// <summary>
    /// Null or empty ids are never present.
    /// </summary>
    private static bool HasLoadout(
        System.Collections.Generic.IReadOnlyList<ActionLoadoutDescriptor> loadouts,
        string loadoutId )
    {
        if( string.IsNullOrEmpty( loadoutId ) )
            return false;
        for( int i = 0; i < loadouts.Count; i++ )
            if( string.Equals( loadouts[ i ].LoadoutId, loadoutId,
                    System.StringComparison.Ordinal ) )
                return true;
        return false;
    }

    /// <summary>
    /// Resets every setting of the shared style on each call, so the returned style is only valid
    /// until the next Style call. Rich text is turned off, and text overflows rather than being
    /// clipped.
    /// </summary>
    private static GUIStyle Style( int size, FontStyle fontStyle, TextAnchor align,
        Color color, float s, bool wrap )
    {
        if( _style == null )
        {
            _style = new GUIStyle( JournalTypography.Label() ) { richText = false };
        }
        _style.wordWrap = wrap;
        _style.clipping = TextClipping.Overflow;
        _style.fontSize = JournalLayoutRules.FontSize( size, s );
        _style.fontStyle = fontStyle;
        _style.alignment = align;
        _style.normal.textColor = color;
        return _style;
    }

    /// <summary>
    /// Draws a single-line label only during repaint; other passes do nothing.
    /// </summary>
    private static void Label( Rect r, string text, int size, FontStyle fontStyle,
        TextAnchor align, Color color, float s )
    {
        if( Event.current.type != EventType.Repaint )
            return;
        GUI.Label( r, text, Style( size, fontStyle, align, color, s, false ) );
    }

    /// <summary>
    /// Draws wrapped text and returns its height. A rectangle with zero height is sized to the text
    /// first, which lets callers use it as a measurement on every pass; empty text gives 0.
    /// </summary>
    private static float Wrapped( Rect r, string text, int size, Color color, float s,
        TextAnchor align = TextAnchor.UpperLeft )
    {
        if( string.IsNullOrEmpty( text ) )
            return 0f;
        GUIStyle style = Style( size, FontStyle.Normal, align, color, s, true );
        Measure.text = text;
        if( r.height <= 0f )
            r.height = style.CalcHeight( Measure, r.width );
        if( Event.current.type == EventType.Repaint )
            GUI.Label( r, Measure, style );
        return r.height;
    }

    /// <summary>
    /// Records the footer rectangle on every pass, but draws the remove target only while an active
    /// drag comes from a slot, since catalog items have nothing to clear.
    /// </summary>
    private void DrawRemoveDropArea( Rect area, float scale )
    {
        _removeDropArea = area;
        _removeDropLabel ??= Tr.Get( "journal_pack_drag_remove" );
        if( !_dragActive || _dragSourceSlot < 0 )
            return;
        bool hovered = area.Contains( Event.current.mousePosition );
        JournalContextImpl.DrawRect( area, hovered
            ? new Color( 0.65f, 0.25f, 0.14f, 0.20f ) : SlotVeil );
        Border( area, scale, hovered ? JournalContextImpl.RedInkColor : Bronze );
        Label( area, _removeDropLabel, 13, FontStyle.Bold, TextAnchor.MiddleCenter,
            JournalContextImpl.RedInkColor, scale );
    }

    /// <summary>
    /// Sets up a pending drag; HandleDrop turns it active once the mouse moves.
    /// </summary>
    private void BeginDrag( string actionId, int sourceSlot, Vector2 screenPoint )
    {
        _draggedActionId = actionId;
        _dragSourceSlot = sourceSlot;
        _dragStart = screenPoint;
        _dragActive = false;
    }

    /// <summary>
    /// Turns a pending drag active and applies the drop when the left button is released. Catalog
    /// drags need more than 6 screen units of movement, compared as squared length 36; slot drags
    /// start on any drag event. The drop rule decides between assigning, swapping and removing.
    /// </summary>
    private void HandleDrop( IActionPackCoordinator packs, Event ev, int hoveredSlot )
    {
        if( string.IsNullOrEmpty( _draggedActionId ) )
            return;
        if( ev.type == EventType.MouseDrag && !_dragActive && ( GUIUtility.GUIToScreenPoint( ev.mousePosition ) - _dragStart ).sqrMagnitude > 36f &&
            _dragSourceSlot < 0 )
            _dragActive = true;
        if( ev.type == EventType.MouseDrag && _dragSourceSlot >= 0 && !_dragActive )
            _dragActive = true;
        // rawType is read so the release is still caught after another control has used or ignored
        // the event.
        if( ev.rawType != EventType.MouseUp || ev.button != 0 )
            return;
        JournalPackDrop drop = JournalPackDropRules.Resolve( _dragActive,
            _dragSourceSlot, hoveredSlot, _removeDropArea.Contains( ev.mousePosition ), Slots );
        if( drop == JournalPackDrop.Assign || drop == JournalPackDrop.Swap )
        {
            // Moving between two slots writes the dragged action into the target and the target's
            // old action into the source, so the two trade places.
            if( _dragSourceSlot >= 0 && _dragSourceSlot != hoveredSlot )
            {
                string other = EffectiveAction( packs, hoveredSlot );
                packs.SetSlotAssignment( _selectedLoadoutId, _selectedPack,
                    hoveredSlot, _draggedActionId );
                packs.SetSlotAssignment( _selectedLoadoutId, _selectedPack,
                    _dragSourceSlot, other );
            }
            else if( _dragSourceSlot < 0 )
                Place( packs, hoveredSlot, _draggedActionId );
            // The drop target becomes the selected slot even when a slot is dropped onto itself.
            _selectedSlot = hoveredSlot;
        }
        else if( drop == JournalPackDrop.Remove )
        {
            // Clears the slot the drag came from and closes the detail panel.
            packs.ClearSlot( _selectedLoadoutId, _selectedPack, _dragSourceSlot );
            _inspected = null;
        }
        // The drag ends on every left-button release, whatever the outcome.
        CancelDrag();
        ev.Use();
    }

    private void Place( IActionPackCoordinator packs, int slot, string actionId )
    {
        // Only actions the coordinator reports as known are placed, so locked catalog entries
        // cannot land in a slot.
        if( !packs.IsActionKnown( actionId ) )
            return;
        // Clears any other slot in the current pack that already shows this action, so the same
        // action never occupies two slots at once.
        for( int i = 0; i < Slots; i++ )
            if( i != slot && string.Equals( EffectiveAction( packs, i ), actionId,
                    System.StringComparison.Ordinal ) )
                packs.SetSlotAssignment( _selectedLoadoutId, _selectedPack, i,
                    string.Empty );
        // The target slot is written after duplicates are cleared.
        packs.SetSlotAssignment( _selectedLoadoutId, _selectedPack, slot, actionId );
    }

    /// <summary>
    /// Subscribes once per descriptor instance; ReleaseUsage undoes every subscription.
    /// </summary>
    private void ObserveUsage( ActionDescriptor descriptor )
    {
        if( _observedUsage.Add( descriptor ) )
            descriptor.UsageChanged += UsageChanged;
    }

    /// <summary>
    /// Updates the usage row for the action and expires the catalog timer so the next Draw
    /// rebuilds.
    /// </summary>
    private void UsageChanged( ActionDescriptor descriptor )
    {
        JournalUsageRow.Prepare( descriptor.ActionId, descriptor.Usage );
        _knownAt = -10f;
    }

    /// <summary>
    /// Removes this page's handler from every observed descriptor; Prepare calls it first.
    /// </summary>
    internal void ReleaseUsage()
    {
        foreach( ActionDescriptor descriptor in _observedUsage )
            descriptor.UsageChanged -= UsageChanged;
        _observedUsage.Clear();
    }

    /// <summary>
    /// Heights of the detail panel's blocks from MeasureDetail; a HeaderBlockWidth of 0 means the
    /// header and description are stacked.
    /// </summary>
    private struct DetailLayout
    {
        internal float HeaderHeight;
        internal float NameHeight;
        internal float RequirementHeight;
        internal float DescriptionHeight;
        internal float FactsHeight;
        internal float ModeHeight;
        internal float TotalHeight;
        internal float HeaderBlockWidth;
    }
}
