/*
 * Provides an F7-toggled IMGUI panel that only a hosting player with console cheats enabled can
 * open. On the capture page the player picks an origin in the world, shapes a volume and reviews
 * the pieces inside it as a ghost preview before saving them as a blueprint. On the library page
 * the player browses and filters catalog entries, previews one at the origin with a chosen yaw and
 * height, places it with a confirming second click, or saves a copy under a new name. Update
 * handles the hotkey, per-frame session checks, camera ticking and origin clicks, while OnGUI
 * draws the pages. Every change to origin, shape or options goes through ChangedGeometry or
 * ResetPlacement, which discard the old preview and any armed confirmation. Close releases the
 * focus token, camera, volume, ghost and catalog that Toggle acquired.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using PRIRONOR.Blueprints.Capture;
using PRIRONOR.Blueprints.Localization;
using PRIRONOR.Blueprints.Presentation;
using PRIRONOR.Blueprints.Storage;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Construction;
using UnityEngine;

namespace PRIRONOR.Blueprints.UI;

internal sealed class BlueprintLibraryWindow : MonoBehaviour, PRIRONOR.Foundation.Public.Focus.IModWindow
{
    /// <summary>
    /// Palette for the panel: Gold marks titles, selected and primary buttons and hover text, and
    /// Good and Bad tint the status text by _statusKind.
    /// </summary>
    private static readonly Color Gold = new Color(1.0f, 0.86f, 0.57f);
    private static readonly Color WoodText = new Color(0.95f, 0.9f, 0.8f);
    private static readonly Color SoftLightText = new Color(0.82f, 0.76f, 0.65f);
    private static readonly Color Good = new Color(0.55f, 0.92f, 0.55f);
    private static readonly Color Bad = new Color(1.0f, 0.55f, 0.5f);

    /// <summary>
    /// Set by Initialize. Toggle refuses to open while it is null, so Initialize must run before F7
    /// does anything.
    /// </summary>
    private IWorldConstructionService _service;
    private BlueprintEditorCatalog _catalog;
    private PRIRONOR.Foundation.Public.Focus.IFocusToken _focus;
    private BlueprintSelectionVolume _volume;
    private BlueprintSurveyCamera _camera;
    private BlueprintGhost _ghost;
    private ConstructionPlan _plan;
    private BlueprintDefinition _selected;
    /// <summary>
    /// Reused buffer that BlueprintLibrary.Capture fills during review. SaveCapture writes exactly
    /// these pieces, and geometry changes or Close clear it.
    /// </summary>
    private readonly List<BlueprintPiece> _captured = new List<BlueprintPiece>();
    /// <summary>
    /// Subset of _entries that passes the source and search filters. Its indices are the row
    /// indices of the scroll list.
    /// </summary>
    private readonly List<BlueprintEditorCatalog.Entry> _visible = new List<BlueprintEditorCatalog.Entry>();
    /// <summary>
    /// Localized text keyed by label key, filled by CacheLabels on each open. Indexer lookups throw
    /// for keys missing from that list, so every key used here must also appear in CacheLabels.
    /// </summary>
    private readonly Dictionary<string, string> _labels = new Dictionary<string, string>();
    private Player _owner;
    private List<BlueprintEditorCatalog.Entry> _entries = new List<BlueprintEditorCatalog.Entry>();
    /// <summary>
    /// Index from a three-button SelectionGrid cast to the enum, so it only takes the values 0 to
    /// 2.
    /// </summary>
    private BlueprintTargetKind _saveTarget;
    private BlueprintTargetKind _copyTarget;
    /// <summary>
    /// New id generated by each ResetPlacement and passed to the service as OperationId.
    /// </summary>
    private string _operation;
    private string _name = "";
    private string _status = "";
    private string _search = "";
    private string _summary = "";
    private string _baseInfo = "";
    private string _radiusText;
    private string _belowText;
    private string _aboveText;
    private string _heightText;
    private int _page;
    /// <summary>
    /// Source filter for FilterLibrary: 0 shows all entries, 1 only the local catalogs, 2 only the
    /// others.
    /// </summary>
    private int _source;
    /// <summary>
    /// Status colour selector: 1 is green, 0 neutral, -1 red (see DrawStatus).
    /// </summary>
    private int _statusKind;
    private bool _open;
    private bool _busy;
    private bool _includeTrees;
    private bool _autoFoundation = true;
    private bool _fillTerrain = true;
    /// <summary>
    /// Gates saving; it is set only by a successful ReviewCapture and reset whenever the captured
    /// volume changes.
    /// </summary>
    private bool _reviewed;
    /// <summary>
    /// Armed by the first Place click and consumed by the second; any preview rebuild disarms it.
    /// </summary>
    private bool _confirmPlace;
    /// <summary>
    /// Set by a successful placement callback and blocks Place until ResetPlacement clears it.
    /// </summary>
    private bool _complete;
    private bool _platformFoundation;
    private float _yaw;
    private float _height;
    /// <summary>
    /// Defaults sit inside the slider ranges: radius 3–60, below 0–20, above 2–60.
    /// </summary>
    private float _radius = 15.0f;
    private float _below = 4.0f;
    private float _above = 20.0f;
    private float _nudgeStep = 1.0f;
    private bool _isDraggingWindow;
    /// <summary>
    /// Window position in unscaled GUI units. It is multiplied by UiScale for hit tests and clamped
    /// on screen in OnGUI.
    /// </summary>
    private Vector2 _windowPos = new Vector2(16f, 16f);
    private Vector2 _dragOffset;
    private CaptureShape _shape;
    private Vector3 _origin;
    private Vector2 _scroll;
    /// <summary>
    /// Player id and world UID captured at open. SessionValid closes the window if the world UID
    /// changes.
    /// </summary>
    private long _player;
    private long _world;
    private int _groundMask;
    private GUIStyle _titleStyle;
    private GUIStyle _bodyStyle;
    private GUIStyle _buttonStyle;
    private GUIStyle _smallStyle;
    private GUIStyle _selectedStyle;
    private string[] _shapeLabels;
    private string[] _sourceLabels;
    private string[] _targetLabels;

    /// <summary>
    /// Layout constants are in unscaled units. OnGUI applies UiScale through GUI.matrix.
    /// </summary>
    private const float Left = 18.0f;
    private const float Width = 404.0f;
    private const float PanelWidth = 440.0f;
    private const float PanelHeight = 920.0f;

    /// <summary>
    /// Static textures shared by every instance and created lazily in EnsureStyles.
    /// </summary>
    private static Texture2D _woodTex;
    private static Texture2D _panelTex;
    private static Texture2D _btnTex;
    private static Texture2D _btnHoverTex;
    private static Texture2D _btnActiveTex;

    private GUIStyle _sectionStyle;
    private GUIStyle _primaryStyle;
    private GUIStyle _statusStyle;
    private GUIStyle _headerDragStyle;
    /// <summary>
    /// Vertical layout cursor. OnGUI resets it to 110 each frame, and Section, Note and the page
    /// drawers advance it.
    /// </summary>
    private float _y;

    /// <summary>
    /// Must be called before the window can open, because Toggle checks _service.
    /// </summary>
    internal void Initialize(IWorldConstructionService service)
    {
        _service = service;
    }

    /// <summary>
    /// Requires ZNet, that this instance is the server, and the console cheat flag. SessionValid
    /// re-checks this every frame while the window is open.
    /// </summary>
    private static bool DeveloperAccess()
    {
        return ZNet.instance != null && ZNet.instance.IsServer() && Terminal.m_cheat;
    }

    private void Update()
    {
        // The hotkey is polled even while the window is closed. When it is open, the same key
        // closes it through Toggle.
        if (Input.GetKeyDown(KeyCode.F7))
        {
            Toggle();
        }
        if (!_open)
        {
            return;
        }
        // Any lost precondition closes the window with the same reason: wrong or dead player,
        // changed world, lost focus token, or an open console or menu.
        if (!SessionValid() || _focus == null || !_focus.IsActive ||
            Console.IsVisible() || Menu.IsVisible())
        {
            Close(PRIRONOR.Foundation.Public.Focus.FocusCloseReason.CharacterChanged);
            return;
        }
        // Clicks and camera input over the panel must not reach the world, so both are gated on
        // the pointer being outside it.
        var worldPointer = PointerInWorld();
        // The camera gets input only outside the panel and not while a placement is queued.
        _camera?.Tick(worldPointer && !_busy);
        if (!_busy && worldPointer && Input.GetMouseButtonDown(0))
        {
            PickOrigin();
        }
    }

    private bool SessionValid()
    {
        // Besides developer access, ties the session to the exact Player object and world UID
        // recorded by Toggle.
        return enabled && DeveloperAccess() && _owner != null && Player.m_localPlayer == _owner &&
            !_owner.IsDead() && ZNet.instance.GetWorldUID() == _world;
    }

    private bool CanContinue()
    {
        return _open && SessionValid();
    }

    /// <summary>
    /// Never enlarges the UI, and shrinks it by the tighter of the two axes. At 1920x1080, min(1.6,
    /// 1.2) caps to 1. At 960x720, min(0.8, 0.8) gives 0.8.
    /// </summary>
    private float UiScale => Mathf.Min(1.0f, Mathf.Min(Screen.width / 1200.0f, Screen.height / 900.0f));

    private bool PointerInWorld()
    {
        float s = UiScale;
        // Scales the panel rect the same way GUI.matrix does, so the hit test matches what is
        // drawn.
        var panel = new Rect(_windowPos.x * s, _windowPos.y * s, PanelWidth * s, PanelHeight * s);
        // Input.mousePosition has y growing upward while GUI rects grow downward, hence the flip.
        var pointer = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        return !panel.Contains(pointer);
    }

    private void Toggle()
    {
        if (_open)
        {
            Close(PRIRONOR.Foundation.Public.Focus.FocusCloseReason.UserDismissed);
            return;
        }
        var player = Player.m_localPlayer;
        // Opening is refused while chat or a text input has focus, while a placement is still
        // busy, or when another window already holds the shared focus.
        if (player == null || player.IsDead() || !DeveloperAccess() || _service == null ||
            _busy || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) ||
            TextInput.IsVisible() ||
            !PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetFocus(out var focus) ||
            focus.HasFocus)
        {
            return;
        }
        // Labels must be cached first, because CacheMeasurements, RefreshLibrary errors and Status
        // all index _labels.
        CacheLabels();
        _owner = player;
        _player = player.GetPlayerID();
        _world = ZNet.instance.GetWorldUID();
        _origin = player.transform.position;
        _yaw = player.transform.eulerAngles.y;
        // Layers hit by PickOrigin raycasts.
        _groundMask = LayerMask.GetMask("terrain", "static_solid", "piece");
        // Disposes any catalog left from a previous session before creating a new one.
        _catalog?.Dispose();
        _catalog = new BlueprintEditorCatalog(_service);
        // Passes this window as the focus owner. If the token is not active, the window stays
        // closed and the new catalog is released.
        _focus = focus.Acquire(this);
        _open = _focus != null && _focus.IsActive;
        if (!_open)
        {
            _catalog.Dispose();
            _catalog = null;
            return;
        }
        _volume = new BlueprintSelectionVolume();
        // Every open starts on the capture page with no selection or review. The source, search,
        // name and volume sizes carry over from the last session.
        _page = 0;
        _reviewed = false;
        _confirmPlace = false;
        _complete = false;
        _selected = null;
        RefreshLibrary();
        UpdateVolume();
        CacheMeasurements();
    }

    private void PickOrigin()
    {
        // Casts up to 180 m through the cursor. A miss leaves the origin unchanged with no
        // message.
        var camera = Camera.main;
        if (camera == null ||
            !Physics.Raycast(camera.ScreenPointToRay(Input.mousePosition), out var hit, 180.0f, _groundMask))
        {
            return;
        }
        // Squared distance avoids a square root. A hit 90 m from the player gives 8100 > 6400 and
        // is rejected with the "range" status.
        if ((hit.point - _owner.transform.position).sqrMagnitude > 80.0f * 80.0f)
        {
            Status("range");
            return;
        }
        _origin = hit.point;
        ChangedGeometry();
    }

    /// <summary>
    /// Central handler for any change to origin, shape, size or tree inclusion. It clears the place
    /// confirmation and completion before rebuilding whatever the current page shows.
    /// </summary>
    private void ChangedGeometry()
    {
        _confirmPlace = false;
        _complete = false;
        if (_page == 0)
        {
            // Moving a source volume invalidates the reviewed draft; its preview is no longer of this volume.
            _reviewed = false;
            // The old pieces no longer match the volume, so they cannot be saved without a new
            // review.
            _captured.Clear();
            ClearGhost();
            UpdateVolume();
        }
        else
        {
            // Re-preview the selected library blueprint in place.
            ResetPlacement();
        }
        CacheMeasurements();
    }

    private void UpdateVolume()
    {
        // The volume exists only on the capture page, because ChangePage disposes it otherwise.
        // The null check covers the time between pages.
        if (_page == 0)
        {
            _volume?.Show(_origin, _yaw, _radius, _below, _above, _shape);
        }
    }

    private void ChangePage(int page)
    {
        // Page switches are ignored while a queued placement is running.
        if (_busy || page == _page)
        {
            return;
        }
        _page = page;
        _confirmPlace = false;
        ClearGhost();
        // The selection volume is torn down on every switch and rebuilt only for the capture page.
        _volume?.Dispose();
        _volume = null;
        if (page == 0)
        {
            // The ghost was just cleared, so a fresh review is required before saving.
            _reviewed = false;
            _volume = new BlueprintSelectionVolume();
            UpdateVolume();
            return;
        }
        // On the library page, a blueprint that is still selected is previewed again at the
        // current origin.
        if (_selected != null)
        {
            ResetPlacement();
        }
    }

    /// <summary>
    /// Captures pieces in the volume, then dry-runs placement of a temporary definition at the same
    /// origin and yaw to build the ghost. Only when both succeed is _reviewed set and the summary
    /// filled.
    /// </summary>
    private void ReviewCapture()
    {
        if (_busy || !CanContinue())
        {
            return;
        }
        ClearGhost();
        _reviewed = false;
        try
        {
            BlueprintLibrary.Capture(new CaptureVolume(_origin, _yaw, _shape, _radius, _below, _above),
                _includeTrees, _captured);
            if (_captured.Count == 0)
            {
                Status("blueprint_empty");
                return;
            }
            var draft = new BlueprintDefinition("capture", "capture", _captured);
            // Foundation is off and relative height is kept, so the preview shows the pieces where
            // they stand. Trees are allowed only when the capture included them.
            var options = new ConstructionPlacementOptions
            {
                AutoFoundation = false,
                PreserveRelativeHeight = true,
                AllowTrees = _includeTrees
            };
            // The issue string is a status key, optionally with a ":detail" suffix that Status
            // appends.
            if (!_service.TryPreparePlacement(draft, _origin, _yaw, options, out var plan, out var issue))
            {
                Status(issue);
                return;
            }
            _ghost = new BlueprintGhost(plan);
            _reviewed = true;
            BlueprintRules.GetBaseFloorStats(_captured, out var baseHeight, out var baseWidth);
            // The base_floor label is a format template taking the height with two decimals as {0}
            // and the width as {1}.
            _baseInfo = string.Format(_labels["base_floor"], baseHeight.ToString("0.00"), baseWidth);
            _summary = _captured.Count + " " + _labels["pieces"] + " · " + _baseInfo;
            _status = _labels["review_ready"];
            _statusKind = 1;
        }
        catch (Exception exception)
        {
            Debug.LogWarning("PRIRONOR Blueprints capture: " + exception.Message);
            // The "blueprint_too_large" message is shown under its own key. Any other exception
            // message is reported as a save failure and only logged.
            Status(exception.Message == "blueprint_too_large" ? exception.Message : "blueprint_save_failed");
        }
    }

    /// <summary>
    /// Saving needs a successful review, and every geometry change resets _reviewed, so the saved
    /// pieces are the ones that were previewed.
    /// </summary>
    private void SaveCapture()
    {
        if (_busy || !CanContinue())
        {
            return;
        }
        if (!_reviewed)
        {
            Status("review_first");
            return;
        }
        bool saved = BlueprintLibrary.TrySave(_name, _captured,
            _owner.GetPlayerName(), _saveTarget, out var issue);
        Debug.Log("PRIRONOR Blueprints: save '" + _name + "' -> " + (saved ? "ok" : issue));
        // The library is re-read whether or not the save worked.
        RefreshLibrary();
        if (saved)
        {
            // Finds the new entry by SafeFileName(_name), so it is located only when the catalog
            // Id equals that file name.
            ShowSaved(BlueprintRules.SafeFileName(_name));
        }
        // The out value of TrySave is shown in both cases, so it supplies the success message as
        // well as any failure.
        Status(issue);
    }

    /// <summary>
    /// Jumps to the library and forces the local source with an empty search so the new entry is
    /// listed. It then selects the entry and scrolls toward its row.
    /// </summary>
    private void ShowSaved(string id)
    {
        ChangePage(1);
        _source = 1;
        _search = "";
        FilterLibrary();
        for (int index = 0; index < _visible.Count; index++)
        {
            if (_visible[index].Id == id)
            {
                Select(_visible[index]);
                // The scroll is set after FilterLibrary, which resets it to zero.
                _scroll = new Vector2(0.0f, index * 34.0f);
                return;
            }
        }
    }

    /// <summary>
    /// Saves the selected blueprint under _name to the copy target. It needs a selection but no
    /// review.
    /// </summary>
    private void SaveCopy()
    {
        if (_selected == null || !CanContinue())
        {
            return;
        }
        // TrySave receives a new list rather than _selected.Pieces itself.
        var copy = new List<BlueprintPiece>(_selected.Pieces);
        bool saved = BlueprintLibrary.TrySave(_name, copy,
            _owner.GetPlayerName(), _copyTarget, out var issue);
        RefreshLibrary();
        if (saved)
        {
            ShowSaved(BlueprintRules.SafeFileName(_name));
        }
        Status(issue);
    }

    /// <summary>
    /// Re-reads the catalog and re-applies filters. If reading throws, _entries keeps its previous
    /// contents and the status shows blueprint_invalid.
    /// </summary>
    private void RefreshLibrary()
    {
        try
        {
            _entries = _catalog.Read();
            FilterLibrary();
        }
        catch (Exception exception)
        {
            Debug.LogWarning("PRIRONOR Blueprints library: " + exception.Message);
            Status("blueprint_invalid");
        }
    }

    /// <summary>
    /// Rebuilds _visible from _entries and returns the scroll to the top. The source filter runs
    /// first, then a case-insensitive substring match on Id; for example, "hall" matches
    /// "GreatHall".
    /// </summary>
    private void FilterLibrary()
    {
        _visible.Clear();
        _scroll = Vector2.zero;
        for (int index = 0; index < _entries.Count; index++)
        {
            var entry = _entries[index];
            // These six catalog names are the ones counted as local for source 1 ("mine") and
            // excluded for source 2.
            bool local = entry.Catalog == "builder.local" ||
                entry.Catalog == "builder.outposts" ||
                entry.Catalog == "builder.villages_local" ||
                entry.Catalog == "builder.circles" ||
                entry.Catalog == "mt.guild.outposts" ||
                entry.Catalog == "blueprints.local";
            if ((_source == 1 && !local) || (_source == 2 && local))
            {
                continue;
            }
            if (_search.Length == 0 || entry.Id.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _visible.Add(entry);
            }
        }
    }

    /// <summary>
    /// Drops the previous selection and ghost before loading, so a failed load leaves nothing
    /// selected and the error in the status.
    /// </summary>
    private void Select(BlueprintEditorCatalog.Entry entry)
    {
        if (_busy)
        {
            return;
        }
        ClearGhost();
        _selected = null;
        if (!_service.TryLoadBlueprint(entry.Catalog, entry.Id, out _selected, out var issue))
        {
            Status(issue);
            return;
        }
        // Overwrites any typed name with a suggested copy name.
        _name = entry.Id + "_copy";
        BlueprintRules.GetBaseFloorStats(_selected.Pieces, out var baseHeight, out var baseWidth);
        _baseInfo = string.Format(_labels["base_floor"], baseHeight.ToString("0.00"), baseWidth);
        _summary = entry.Id + " · " + entry.Count + " " + _labels["pieces"] + " · " + _baseInfo;
        ResetPlacement();
    }

    /// <summary>
    /// Built fresh for each prepare and queue call, so it reflects the toggles and height at that
    /// moment.
    /// </summary>
    private ConstructionPlacementOptions Options()
    {
        return new ConstructionPlacementOptions
        {
            OperationId = _operation,
            CreatorId = _player,
            AutoFoundation = _autoFoundation,
            HeightOffset = _height,
            FillTerrain = _fillTerrain,
            BedrockPlatform = _platformFoundation,
            AllowCreatorStructures = true,
            AllowTrees = true,
            PreserveRelativeHeight = true,
            CanContinue = CanContinue
        };
    }

    /// <summary>
    /// Maps a local step (dx right, dz forward) into world XZ by the yaw. At yaw 90, dz=1 gives (1,
    /// 0, 0) and dx=1 gives (0, 0, -1).
    /// </summary>
    private void Nudge(float dx, float dz)
    {
        if (_busy)
        {
            return;
        }
        float radians = _yaw * Mathf.Deg2Rad;
        var vector = new Vector3(dx * Mathf.Cos(radians) + dz * Mathf.Sin(radians), 0.0f,
            -dx * Mathf.Sin(radians) + dz * Mathf.Cos(radians));
        _origin += vector;
        // On the library page, where the nudge buttons appear, ChangedGeometry rebuilds the
        // preview at the moved origin.
        ChangedGeometry();
    }

    private void NudgeHeight(float delta)
    {
        if (_busy)
        {
            return;
        }
        // Height offset stays within [-15, 50]; for example, 49.5 + 1 clamps to 50.
        _height = Mathf.Clamp(_height + delta, -15.0f, 50.0f);
        // The height label is updated before the preview is rebuilt.
        CacheMeasurements();
        ResetPlacement();
    }

    /// <summary>
    /// Clears the preview and confirmation and takes a new operation id, then previews the
    /// selection with current options. With nothing selected it stops after clearing.
    /// </summary>
    private void ResetPlacement()
    {
        if (_busy)
        {
            return;
        }
        ClearGhost();
        _confirmPlace = false;
        _complete = false;
        _operation = "developer:" + Guid.NewGuid().ToString("N");
        if (_selected == null)
        {
            return;
        }
        if (_service.TryPreparePlacement(_selected, _origin, _yaw, Options(), out var plan, out var issue))
        {
            _ghost = new BlueprintGhost(plan);
            _plan = plan;
            // Written directly rather than through Status, so _statusKind keeps its previous
            // colour.
            _status = _summary + "\n" + _labels["placement_hint"];
        }
        else
        {
            Status(issue);
        }
    }

    /// <summary>
    /// Placement takes two clicks: the first, with a ghost present, only arms _confirmPlace; the
    /// second queues the job.
    /// </summary>
    private void Place()
    {
        if (_busy || _complete || _selected == null || !CanContinue())
        {
            return;
        }
        if (_ghost == null)
        {
            Status("preview_first");
            return;
        }
        if (!_confirmPlace)
        {
            _confirmPlace = true;
            Status("confirm_hint");
            return;
        }
        _confirmPlace = false;
        // _busy is set before queuing so the UI locks at once. An immediate refusal releases it
        // here, otherwise OnPlacementCompleted does.
        _busy = true;
        if (!_service.TryQueuePlacement(_selected, _origin, _yaw, Options(), OnPlacementCompleted, out var issue))
        {
            _busy = false;
            Status(issue);
        }
    }

    /// <summary>
    /// Unlocks the UI and reports the outcome with the placed count appended, for example
    /// "&lt;complete text&gt; · 42 &lt;pieces&gt;".
    /// </summary>
    private void OnPlacementCompleted(ConstructionPlacementResult result)
    {
        _busy = false;
        _complete = result.Success;
        Status(result.Success ? "blueprint_complete" : result.Reason);
        _status += " · " + result.PlacedCount + " " + _labels["pieces"];
        if (result.Success)
        {
            // On failure the ghost stays visible. On success _complete blocks re-placing until the
            // preview is reset.
            ClearGhost();
        }
    }

    /// <summary>
    /// Closes an open survey camera, or tries to open one around the origin. TryOpen returning null
    /// shows camera_failed.
    /// </summary>
    private void ToggleCamera()
    {
        if (_camera != null)
        {
            _camera.Dispose();
            _camera = null;
            return;
        }
        _camera = BlueprintSurveyCamera.TryOpen(_origin, _radius);
        if (_camera == null)
        {
            Status("camera_failed");
        }
    }

    /// <summary>
    /// Prebuilds the measurement labels so OnGUI does not concatenate them each frame. Must be
    /// called after any change to radius, below, above or height.
    /// </summary>
    private void CacheMeasurements()
    {
        _radiusText = _labels["radius"] + " " + _radius.ToString("0.0") + " m";
        _belowText = _labels["below"] + " " + _below.ToString("0.0") + " m";
        _aboveText = _labels["above"] + " " + _above.ToString("0.0") + " m";
        _heightText = _labels["height"] + " " + _height.ToString("0.00") + " m";
    }

    private void CacheLabels()
    {
        // Every key indexed through _labels must be listed here.
        string[] keys =
        {
            "title", "capture", "library", "name", "radius", "below", "above", "save",
            "refresh", "empty", "rotate", "height", "foundation", "terrain_fill", "place", "busy",
            "hint", "preview", "blueprint_saved", "blueprint_exists", "blueprint_save_failed",
            "blueprint_ground_steep", "blueprint_ground_missing", "blueprint_ground_buried",
            "blueprint_ground_geometry",
            "blueprint_support_missing", "blueprint_entrance_unsupported", "blueprint_invalid",
            "blueprint_too_large", "blueprint_empty", "blueprint_complete", "blueprint_partial",
            "blueprint_player_base", "blueprint_site_unsafe", "blueprint_busy",
            "blueprint_server_required", "blueprint_operation_invalid", "blueprint_cancelled",
            "blueprint_receipt_mismatch", "blueprint_spawn_failed", "blueprint_missing",
            "blueprint_prefab_missing", "construction_unavailable", "box", "cylinder", "sphere",
            "trees", "review", "review_ready", "review_first", "pieces", "all", "mine", "included",
            "search", "source_local", "source_local_guild", "source_local_village", "source_local_circle", "source_guild", "source_village", "source_circle", "copy",
            "camera", "camera_exit", "camera_help", "capture_help", "placement_hint", "confirm",
            "confirm_hint", "preview_first", "camera_failed", "range", "home", "cancel",
            "complete", "sphere_help", "base_floor", "legend_ghost", "target_general",
            "target_guild", "target_village", "village_hearth_required", "step_area", "step_save",
            "step_place", "step_copy", "type", "select_hint", "pos_nudge", "nudge_fwd",
            "nudge_back", "nudge_left", "nudge_right", "nudge_step", "platform_foundation",
            "window_pos", "window_left", "window_right", "window_drag"
        };
        _labels.Clear();
        for (int index = 0; index < keys.Length; index++)
        {
            _labels[keys[index]] = Tr.Get(keys[index]);
        }
        _shapeLabels = new[]
        {
            _labels["box"], _labels["cylinder"], _labels["sphere"]
        };
        _sourceLabels = new[]
        {
            _labels["all"], _labels["mine"], _labels["included"]
        };
        _targetLabels = new[]
        {
            _labels["target_general"], _labels["target_guild"], _labels["target_village"]
        };
        // Each open resets the status to the neutral hint.
        _status = _labels["hint"];
        _statusKind = 0;
    }

    /// <summary>
    /// Accepts "key" or "key:detail". The key selects localized text and the detail is appended
    /// raw, so "blueprint_missing:abc" shows the blueprint_missing text plus " abc". Null or
    /// unknown keys fall back to blueprint_invalid. Saved and complete show green, hint and
    /// confirm_hint neutral, and everything else red.
    /// </summary>
    private void Status(string key)
    {
        int colon = key?.IndexOf(':') ?? -1;
        string symbolic = colon >= 0 ? key.Substring(0, colon) : key;
        _status = symbolic != null && _labels.TryGetValue(symbolic, out var text) ? text : _labels["blueprint_invalid"];
        if (colon >= 0)
        {
            _status += " " + key.Substring(colon + 1);
        }
        _statusKind = symbolic == "blueprint_saved" || symbolic == "blueprint_complete" ? 1 : symbolic == "hint" || symbolic == "confirm_hint" ? 0 : -1;
    }

    /// <summary>
    /// Disposes the preview and forgets the plan. Repeated calls do nothing further.
    /// </summary>
    private void ClearGhost()
    {
        _ghost?.Dispose();
        _ghost = null;
        _plan = null;
    }

    /// <summary>
    /// Releases everything Toggle acquired. Page, selection, name and the volume sizes stay as they
    /// are.
    /// </summary>
    public void Close(PRIRONOR.Foundation.Public.Focus.FocusCloseReason reason)
    {
        _open = false;
        _camera?.Dispose();
        _camera = null;
        _volume?.Dispose();
        _volume = null;
        _focus?.Dispose();
        _focus = null;
        ClearGhost();
        _catalog?.Dispose();
        _catalog = null;
        _captured.Clear();
        _reviewed = false;
    }

    /// <summary>
    /// OnDisable and OnDestroy can both run. Close tolerates the second call because each release
    /// is null-checked.
    /// </summary>
    private void OnDisable()
    {
        Close(PRIRONOR.Foundation.Public.Focus.FocusCloseReason.PluginDisabled);
    }

    private void OnDestroy()
    {
        Close(PRIRONOR.Foundation.Public.Focus.FocusCloseReason.PluginDisabled);
    }

    /// <summary>
    /// Builds a 2x2 texture of one colour for stretched backgrounds.
    /// </summary>
    private static Texture2D MakeSolid(Color c)
    {
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        var pixels = new[] { c, c, c, c };
        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Recreates any missing texture, then builds styles once per instance. GUI.skin is only usable
    /// inside OnGUI, which is why this runs from there.
    /// </summary>
    private void EnsureStyles()
    {
        if (_woodTex == null) _woodTex = MakeSolid(new Color(0.23f, 0.16f, 0.11f, 0.96f));
        if (_panelTex == null) _panelTex = MakeSolid(new Color(0.17f, 0.12f, 0.08f, 0.92f));
        if (_btnTex == null) _btnTex = MakeSolid(new Color(0.35f, 0.25f, 0.15f, 1f));
        if (_btnHoverTex == null) _btnHoverTex = MakeSolid(new Color(0.45f, 0.33f, 0.21f, 1f));
        if (_btnActiveTex == null) _btnActiveTex = MakeSolid(new Color(0.55f, 0.4f, 0.24f, 1f));

        // _titleStyle serves as the marker that all styles are built.
        if (_titleStyle != null) return;
        _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 21, fontStyle = FontStyle.Bold };
        _sectionStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold };
        _bodyStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true };
        _smallStyle = new GUIStyle(_bodyStyle) { fontSize = 12 };
        _statusStyle = new GUIStyle(_bodyStyle) { fontSize = 14, fontStyle = FontStyle.Bold };
        _headerDragStyle = new GUIStyle(GUI.skin.box) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _headerDragStyle.normal.background = _btnTex;
        _headerDragStyle.normal.textColor = SoftLightText;
        _buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 14, wordWrap = true };
        _buttonStyle.normal.background = _btnTex;
        _buttonStyle.hover.background = _btnHoverTex;
        _buttonStyle.active.background = _btnActiveTex;
        _buttonStyle.normal.textColor = WoodText;
        _buttonStyle.hover.textColor = Gold;
        _selectedStyle = new GUIStyle(_buttonStyle) { fontStyle = FontStyle.Bold };
        _selectedStyle.normal.background = _btnActiveTex;
        _selectedStyle.normal.textColor = _selectedStyle.hover.textColor = Gold;
        _primaryStyle = new GUIStyle(_buttonStyle) { fontSize = 16, fontStyle = FontStyle.Bold };
        _primaryStyle.normal.background = _btnHoverTex;
        _primaryStyle.normal.textColor = _primaryStyle.hover.textColor = Gold;
        _titleStyle.normal.textColor = _sectionStyle.normal.textColor = Gold;
        _bodyStyle.normal.textColor = WoodText;
        _smallStyle.normal.textColor = SoftLightText;
    }

    private void OnGUI()
    {
        if (!_open)
        {
            return;
        }
        EnsureStyles();
        float s = UiScale;

        // Screen size divided by scale gives the room in unscaled units. At 960x720 with s = 0.8,
        // that is 1200 - 440 = 760 horizontally.
        float maxWinX = Mathf.Max(0.0f, (Screen.width / s) - PanelWidth);
        float maxWinY = Mathf.Max(0.0f, (Screen.height / s) - PanelHeight);
        _windowPos.x = Mathf.Clamp(_windowPos.x, 0.0f, maxWinX);
        _windowPos.y = Mathf.Clamp(_windowPos.y, 0.0f, maxWinY);

        var oldMatrix = GUI.matrix;
        // Scales all later drawing, so the layout constants stay unscaled. The old matrix is
        // restored at the end.
        GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
        var rect = new Rect(_windowPos.x, _windowPos.y, PanelWidth, PanelHeight);
        GUI.DrawTexture(rect, _woodTex);
        GUI.DrawTexture(new Rect(rect.x + 4f, rect.y + 4f, rect.width - 8f, rect.height - 8f), _panelTex);
        // Inside the group, child rects are relative to the panel's top-left corner.
        GUI.BeginGroup(rect);

        var dragRect = new Rect(Left, 8.0f, 290.0f, 24.0f);
        GUI.Box(dragRect, "✥ " + _labels["window_drag"], _headerDragStyle);
        // The drag runs before the header buttons draw, so a MouseDown on the header is consumed
        // there.
        HandleWindowDrag(dragRect, s);

        if (GUI.Button(new Rect(302f, 8f, 44f, 24f), "◄", _buttonStyle))
        {
            _windowPos.x = 16f;
        }
        if (GUI.Button(new Rect(350f, 8f, 44f, 24f), "►", _buttonStyle))
        {
            // Snaps the panel to 16 units from the right edge.
            _windowPos.x = maxWinX - 16f;
        }
        if (GUI.Button(new Rect(398.0f, 8.0f, 26.0f, 24.0f), "×", _buttonStyle))
        {
            // The window closes from the next frame. The rest of this frame still draws.
            Close(PRIRONOR.Foundation.Public.Focus.FocusCloseReason.UserDismissed);
        }

        GUI.Label(new Rect(Left, 36.0f, 380.0f, 28.0f), _labels["title"], _titleStyle);
        // Locks the page buttons and page contents while a placement is queued. The status and
        // camera bar are drawn after re-enabling.
        GUI.enabled = !_busy;
        if (GUI.Button(new Rect(Left, 68.0f, 198.0f, 34.0f), _labels["capture"], _page == 0 ? _selectedStyle : _buttonStyle))
        {
            ChangePage(0);
        }
        if (GUI.Button(new Rect(224.0f, 68.0f, 198.0f, 34.0f), _labels["library"], _page == 1 ? _selectedStyle : _buttonStyle))
        {
            ChangePage(1);
        }
        _y = 110.0f;
        if (_page == 0)
        {
            DrawCapture();
        }
        else
        {
            DrawLibrary();
        }
        GUI.enabled = true;
        DrawStatus();
        DrawCameraBar();
        GUI.EndGroup();
        GUI.matrix = oldMatrix;
    }

    /// <summary>
    /// Works in unscaled window space from Input.mousePosition with y flipped. Storing the grab
    /// offset keeps the window from jumping to the cursor. For example, with the window at (16,
    /// 16), a mouse at (100, 30) is (84, 14) locally, inside the header strip.
    /// </summary>
    private void HandleWindowDrag(Rect dragRect, float s)
    {
        var e = Event.current;
        Vector2 mousePos = new Vector2(Input.mousePosition.x / s, (Screen.height - Input.mousePosition.y) / s);

        if (e.type == EventType.MouseDown && dragRect.Contains(new Vector2(mousePos.x - _windowPos.x, mousePos.y - _windowPos.y)))
        {
            _isDraggingWindow = true;
            _dragOffset = mousePos - _windowPos;
            e.Use();
        }
        else if (e.type == EventType.MouseDrag && _isDraggingWindow)
        {
            _windowPos = mousePos - _dragOffset;
            e.Use();
        }
        else if (e.type == EventType.MouseUp && _isDraggingWindow)
        {
            _isDraggingWindow = false;
            e.Use();
        }
    }

    private void Section(string key)
    {
        GUI.Label(new Rect(Left, _y, Width, 22.0f), _labels[key], _sectionStyle);
        _y += 24.0f;
    }

    private void Note(string text, float height)
    {
        GUI.Label(new Rect(Left, _y, Width, height), text, _smallStyle);
        _y += height + 2.0f;
    }

    /// <summary>
    /// The status box sits at a fixed height of 770 regardless of _y, so page contents must end
    /// above it.
    /// </summary>
    private void DrawStatus()
    {
        if (string.IsNullOrEmpty(_status))
        {
            return;
        }
        _statusStyle.normal.textColor = _statusKind > 0 ? Good : _statusKind < 0 ? Bad : WoodText;
        GUI.DrawTexture(new Rect(Left, 770.0f, Width, 84.0f), _woodTex);
        GUI.Label(new Rect(26.0f, 774.0f, 388.0f, 76.0f), _status, _statusStyle);
    }

    private void DrawCameraBar()
    {
        // The camera toggle stays usable while busy. Only Home is locked.
        if (GUI.Button(new Rect(Left, 860.0f, 244.0f, 32.0f), _labels[_camera == null ? "camera" : "camera_exit"], _buttonStyle))
        {
            ToggleCamera();
        }
        GUI.enabled = !_busy;
        if (GUI.Button(new Rect(272.0f, 860.0f, 150.0f, 32.0f), _labels["home"], _buttonStyle))
        {
            // Returns the origin to the player and refocuses an open camera on it.
            _origin = _owner.transform.position;
            ChangedGeometry();
            _camera?.Focus(_origin, _radius);
        }
        GUI.enabled = true;
        if (_camera != null)
        {
            GUI.Label(new Rect(Left, 894.0f, Width, 22.0f), _labels["camera_help"], _smallStyle);
        }
    }

    /// <summary>
    /// IMGUI returns each control's value every frame, so each one is compared with the stored
    /// value and calls ChangedGeometry only on a real change.
    /// </summary>
    private void DrawCapture()
    {
        Section("step_area");
        // The grid index is cast straight to CaptureShape, so the label order must follow the enum
        // values.
        int selected = GUI.SelectionGrid(new Rect(Left, _y, Width, 28.0f), (int)_shape, _shapeLabels, 3, _buttonStyle);
        if (selected != (int)_shape)
        {
            _shape = (CaptureShape)selected;
            ChangedGeometry();
        }
        _y += 34.0f;
        GUI.Label(new Rect(Left, _y, Width, 20.0f), _radiusText, _bodyStyle);
        _y += 22.0f;
        float radius = GUI.HorizontalSlider(new Rect(Left, _y, Width, 18.0f), _radius, 3.0f, 60.0f);
        _y += 22.0f;
        // Approximate compare keeps float noise from triggering a rebuild every frame.
        if (!Mathf.Approximately(radius, _radius))
        {
            _radius = radius;
            ChangedGeometry();
        }
        // Spheres hide the below and above sliders, but their stored values are still passed to
        // the volume.
        if (_shape != CaptureShape.Sphere)
        {
            GUI.Label(new Rect(Left, _y, 192.0f, 20.0f), _belowText, _bodyStyle);
            GUI.Label(new Rect(224.0f, _y, 194.0f, 20.0f), _aboveText, _bodyStyle);
            _y += 22.0f;
            float below = GUI.HorizontalSlider(new Rect(Left, _y, 192.0f, 18.0f), _below, 0.0f, 20.0f);
            float above = GUI.HorizontalSlider(new Rect(224.0f, _y, 194.0f, 18.0f), _above, 2.0f, 60.0f);
            _y += 24.0f;
            if (!Mathf.Approximately(below, _below) || !Mathf.Approximately(above, _above))
            {
                _below = below;
                _above = above;
                ChangedGeometry();
            }
        }
        bool trees = GUI.Toggle(new Rect(Left, _y, Width, 24.0f), _includeTrees, " " + _labels["trees"]);
        _y += 28.0f;
        if (trees != _includeTrees)
        {
            _includeTrees = trees;
            ChangedGeometry();
        }
        Note(_labels["capture_help"], 36.0f);
        if (GUI.Button(new Rect(Left, _y, Width, 38.0f), _labels["review"], _reviewed ? _buttonStyle : _primaryStyle))
        {
            ReviewCapture();
        }
        _y += 44.0f;
        if (_reviewed)
        {
            Note(_summary + "   " + _labels["legend_ghost"], 34.0f);
        }
        _y += 6.0f;
        Section("step_save");
        bool enabled = GUI.enabled;
        // The save section is disabled until reviewed. The prior GUI.enabled is restored
        // afterwards so busy locking still holds.
        GUI.enabled = enabled && _reviewed;
        GUI.Label(new Rect(Left, _y, 80.0f, 26.0f), _labels["type"], _bodyStyle);
        int target = GUI.SelectionGrid(new Rect(102.0f, _y, 320.0f, 26.0f), (int)_saveTarget, _targetLabels, 3, _buttonStyle);
        if (target != (int)_saveTarget)
        {
            _saveTarget = (BlueprintTargetKind)target;
        }
        _y += 32.0f;
        GUI.Label(new Rect(Left, _y, 80.0f, 28.0f), _labels["name"], _bodyStyle);
        // Pressing Enter in the name field saves, just as the button does.
        if (NameField(new Rect(102.0f, _y, 320.0f, 28.0f)))
        {
            SaveCapture();
        }
        _y += 34.0f;
        if (GUI.Button(new Rect(Left, _y, Width, 38.0f), _labels["save"], _reviewed ? _primaryStyle : _buttonStyle))
        {
            SaveCapture();
        }
        _y += 44.0f;
        GUI.enabled = enabled;
        if (!_reviewed)
        {
            Note(_labels["review_first"], 20.0f);
        }
    }

    /// <summary>
    /// Detects Enter before drawing the field and only when the field named "mt_blueprint_name"
    /// already has focus. Both pages use this name, and only one page draws per frame. The name is
    /// capped at 64 characters.
    /// </summary>
    private bool NameField(Rect rect)
    {
        var e = Event.current;
        bool submitted = e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) &&
            GUI.GetNameOfFocusedControl() == "mt_blueprint_name";
        GUI.SetNextControlName("mt_blueprint_name");
        _name = GUI.TextField(rect, _name, 64);
        if (submitted)
        {
            // Consumes the Enter key so no other control reacts to it.
            e.Use();
            return true;
        }
        return false;
    }

    private void DrawLibrary()
    {
        // Search is capped at 80 characters and refilters only when the text changes.
        string updated = GUI.TextField(new Rect(Left, _y, 306.0f, 28.0f), _search, 80);
        if (updated != _search)
        {
            _search = updated;
            FilterLibrary();
        }
        if (string.IsNullOrEmpty(_search))
        {
            // Placeholder drawn over the empty search field.
            GUI.Label(new Rect(24.0f, _y + 4.0f, 290.0f, 22.0f), _labels["search"], _smallStyle);
        }
        if (GUI.Button(new Rect(332.0f, _y, 90.0f, 28.0f), _labels["refresh"], _buttonStyle))
        {
            RefreshLibrary();
        }
        _y += 32.0f;
        int source = GUI.SelectionGrid(new Rect(Left, _y, Width, 26.0f), _source, _sourceLabels, 3, _buttonStyle);
        if (source != _source)
        {
            _source = source;
            FilterLibrary();
        }
        _y += 30.0f;
        // Rows are 30 units apart. The content height is at least 146 so a short list fills the
        // 150-unit view.
        _scroll = GUI.BeginScrollView(new Rect(Left, _y, Width, 150.0f), _scroll,
            new Rect(0.0f, 0.0f, 380.0f, Mathf.Max(146.0f, _visible.Count * 30.0f)));
        if (_visible.Count == 0)
        {
            GUI.Label(new Rect(4.0f, 8.0f, 372.0f, 130.0f), _labels["empty"], _bodyStyle);
        }
        for (int index = 0; index < _visible.Count; index++)
        {
            var entry = _visible[index];
            // A row counts as selected when the loaded definition's Id equals "catalog/id" for
            // that entry.
            bool selected = _selected != null && _selected.Id == entry.Catalog + "/" + entry.Id;
            string label = entry.Id + " · " + entry.Count + " " + _labels["pieces"];
            if (GUI.Button(new Rect(0.0f, index * 30.0f, 376.0f, 26.0f), label, selected ? _selectedStyle : _buttonStyle))
            {
                Select(entry);
            }
        }
        GUI.EndScrollView();
        _y += 156.0f;
        if (_selected == null)
        {
            Note(_labels["select_hint"], 40.0f);
            return;
        }
        Section("step_place");
        if (GUI.Button(new Rect(Left, _y, 110.0f, 28.0f), _labels["rotate"], _buttonStyle))
        {
            // BlueprintRules.Rotate advances the yaw by one step, then the preview is rebuilt.
            _yaw = BlueprintRules.Rotate(_yaw, 1);
            ResetPlacement();
        }
        GUI.Label(new Rect(138.0f, _y + 4.0f, 130.0f, 22.0f), _heightText, _bodyStyle);
        if (GUI.Button(new Rect(260.0f, _y, 48.0f, 28.0f), "−", _buttonStyle))
        {
            NudgeHeight(-_nudgeStep);
        }
        if (GUI.Button(new Rect(314.0f, _y, 48.0f, 28.0f), "+", _buttonStyle))
        {
            NudgeHeight(_nudgeStep);
        }
        if (GUI.Button(new Rect(368.0f, _y, 54.0f, 28.0f), "0m", _buttonStyle))
        {
            _height = 0.0f;
            CacheMeasurements();
            ResetPlacement();
        }
        _y += 34.0f;
        GUI.Label(new Rect(Left, _y, 190.0f, 22.0f), _labels["pos_nudge"], _smallStyle);
        // The step size only affects later nudges and height changes, not the current preview.
        if (GUI.Button(new Rect(200.0f, _y, 64.0f, 22.0f), "0.5m", Mathf.Approximately(_nudgeStep, 0.5f) ? _selectedStyle : _buttonStyle))
        {
            _nudgeStep = 0.5f;
        }
        if (GUI.Button(new Rect(270.0f, _y, 64.0f, 22.0f), "1.0m", Mathf.Approximately(_nudgeStep, 1.0f) ? _selectedStyle : _buttonStyle))
        {
            _nudgeStep = 1.0f;
        }
        if (GUI.Button(new Rect(340.0f, _y, 64.0f, 22.0f), "3.0m", Mathf.Approximately(_nudgeStep, 3.0f) ? _selectedStyle : _buttonStyle))
        {
            _nudgeStep = 3.0f;
        }
        _y += 26.0f;
        float midX = 220.0f;
        if (GUI.Button(new Rect(midX - 54.0f, _y, 108.0f, 26.0f), _labels["nudge_fwd"], _buttonStyle))
        {
            Nudge(0.0f, _nudgeStep);
        }
        _y += 28.0f;
        if (GUI.Button(new Rect(midX - 114.0f, _y, 108.0f, 26.0f), _labels["nudge_left"], _buttonStyle))
        {
            Nudge(-_nudgeStep, 0.0f);
        }
        if (GUI.Button(new Rect(midX + 6.0f, _y, 108.0f, 26.0f), _labels["nudge_right"], _buttonStyle))
        {
            Nudge(_nudgeStep, 0.0f);
        }
        _y += 28.0f;
        if (GUI.Button(new Rect(midX - 54.0f, _y, 108.0f, 26.0f), _labels["nudge_back"], _buttonStyle))
        {
            Nudge(0.0f, -_nudgeStep);
        }
        _y += 32.0f;
        // These two toggles change Options without rebuilding the preview. They take effect at the
        // next ResetPlacement or Place.
        _fillTerrain = GUI.Toggle(new Rect(Left, _y, Width, 22.0f), _fillTerrain, " " + _labels["terrain_fill"]);
        _y += 24.0f;
        _platformFoundation = GUI.Toggle(new Rect(Left, _y, Width, 22.0f), _platformFoundation, " " + _labels["platform_foundation"]);
        _y += 24.0f;
        bool foundation = GUI.Toggle(new Rect(Left, _y, Width, 22.0f), _autoFoundation, " " + _labels["foundation"]);
        _y += 26.0f;
        // Changing auto-foundation rebuilds the preview.
        if (foundation != _autoFoundation)
        {
            _autoFoundation = foundation;
            ResetPlacement();
        }
        // The label shows state in this priority: busy, then complete, then awaiting confirmation,
        // then ready to place.
        if (GUI.Button(new Rect(Left, _y, Width, 38.0f), _labels[_busy ? "busy" : _complete ? "complete" : _confirmPlace ? "confirm" : "place"], _primaryStyle))
        {
            Place();
        }
        _y += 44.0f;
        Section("step_copy");
        int copy = GUI.SelectionGrid(new Rect(Left, _y, Width, 24.0f), (int)_copyTarget, _targetLabels, 3, _buttonStyle);
        if (copy != (int)_copyTarget)
        {
            _copyTarget = (BlueprintTargetKind)copy;
        }
        _y += 28.0f;
        // Same name field as the capture page, prefilled by Select. Enter triggers the copy.
        bool save = NameField(new Rect(Left, _y, 270.0f, 28.0f));
        if (GUI.Button(new Rect(296.0f, _y, 126.0f, 28.0f), _labels["copy"], _buttonStyle) || save)
        {
            SaveCopy();
        }
    }
}
