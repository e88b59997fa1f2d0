/*
 * Starts the journal as a BepInEx plugin. Awake loads translations, binds the three hotkeys, and,
 * unless the game runs headless, creates the book window and registers Jotunn buttons for every
 * key that is not None. OnEnable registers the chronicle service, which needs both the chronicle
 * registry and the world calendar, registers the guide and settings pages, subscribes to page-open
 * requests and applies the Harmony patches. OnDisable undoes all of this. Update turns hotkey
 * presses into opening, switching or closing the window.
 */
using System;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Journal.Chronicle;
using PRIRONOR.Journal.Localization;
using PRIRONOR.Journal.UI;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Foundation.Public.Kernel;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.World;

using HarmonyLib;
using BepInEx;
using UnityEngine;

namespace PRIRONOR.Journal.Kernel;

[BepInPlugin("elriren.mt.journal", "MT Journal", "0.1.98")]
[BepInDependency("elriren.mt.foundation", "0.2.135")]
[BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
public sealed class MTJournalPlugin : BaseUnityPlugin
{
    public const string Guid = "elriren.mt.journal";
    public const string Version = "0.1.98";
    private JournalBookWindow _window;
    private JournalChronicleService _chronicleService;
    private IJournalChronicleRegistration _chronicleRegistration;
    private IJournalPageRegistry _pageRegistry;
    private IJournalPageRegistration _guideRegistration;
    private IJournalPageRegistration _settingsRegistration;
    private Harmony _harmony;

    private ConfigEntry<KeyCode> _keyJournal;
    private ConfigEntry<KeyCode> _keyPacks;
    private ConfigEntry<KeyCode> _keyTechniques;
    /// <summary>
    /// Set in OnEnable. OnDisable clears it only if it still points at this instance.
    /// </summary>
    internal static MTJournalPlugin Current { get; private set; }
    /// <summary>
    /// These defaults apply until Awake has bound the config entries.
    /// </summary>
    public KeyCode JournalKey => _keyJournal?.Value ?? KeyCode.J;
    public KeyCode PacksKey => _keyPacks?.Value ?? KeyCode.P;
    public KeyCode TechniquesKey => _keyTechniques?.Value ?? KeyCode.F8;

    private void Awake()
    {
        // Translations are loaded first, so that any page or window created after this can resolve
        // its text.
        Tr.Load();
        _keyJournal = Config.Bind("Controls", "JournalKey", KeyCode.J, "Key to open the adventurer's journal chronicle");
        _keyPacks = Config.Bind("Controls", "PacksKey", KeyCode.P, "Key to open the skill packs equipment page directly");
        _keyTechniques = Config.Bind("Controls", "TechniquesKey", KeyCode.F8, "Key to open the techniques page in the journal");

        // A headless instance gets no window, icons or buttons. Update and OpenRequestedPage then
        // return early because _window is null.
        if (!GUIManager.IsHeadless())
        {
            JournalIcons.Load();

            var go = new GameObject("MT_Journal_Window");
            go.transform.SetParent(transform, false);
            _window = go.AddComponent<JournalBookWindow>();

            // A key set to None registers no input button.
            if (_keyJournal.Value != KeyCode.None)
            {
                InputManager.Instance.AddButton(Guid, new ButtonConfig
                {
                    Name = "MT_Journal_Open",
                    Key = _keyJournal.Value,
                });
            }
            if (_keyPacks.Value != KeyCode.None)
            {
                InputManager.Instance.AddButton(Guid, new ButtonConfig
                {
                    Name = "MT_Packs_Open",
                    Key = _keyPacks.Value,
                });
            }
            if (_keyTechniques.Value != KeyCode.None)
            {
                InputManager.Instance.AddButton(Guid, new ButtonConfig
                {
                    Name = "MT_Journal_Techniques",
                    Key = _keyTechniques.Value,
                });
            }
        }
    }

    private void OnEnable()
    {
        Current = this;
        // The chronicle service is created only when both the chronicle registry and the world
        // calendar are available. Otherwise chronicle registration is skipped.
        if (MTFoundationPlugin.TryGetJournalChronicle(
                out IJournalChronicleRegistry chronicles) &&
            MTFoundationPlugin.TryGetWorldCalendar(out IWorldCalendarService worldCalendar))
        {
            _chronicleService = new JournalChronicleService(worldCalendar);
            _chronicleRegistration = chronicles.Register(_chronicleService);
        }
        // The null check keeps the pages from being registered twice within one enable cycle.
        // OnDisable sets the registry back to null.
        if (_pageRegistry is null &&
            MTFoundationPlugin.TryGetJournal(out _pageRegistry))
        {
            _guideRegistration =
                _pageRegistry.Register(new JournalGuidePage());
            _settingsRegistration =
                _pageRegistry.Register(new JournalSettingsPage());
            _pageRegistry.PageOpenRequested += OpenRequestedPage;
        }

        _harmony = new Harmony(Guid);
        try
        {
            ModulePatches.Apply(_harmony, typeof(MTJournalPlugin).Assembly, "MT.Journal");
        }
        catch
        {
            _harmony.UnpatchSelf();
            throw;
        }
    }

    /// <summary>
    /// Returns true when the raw Unity key, the ZInput key or the named ZInput button was pressed
    /// this frame. The key checks are skipped for None, but the button name is still tried.
    /// </summary>
    internal static bool IsKeyDown(KeyCode key, string buttonName = null)
    {
        if (key != KeyCode.None)
        {
            if (Input.GetKeyDown(key))
            {
                return true;
            }

            if (ZInput.instance != null && ZInput.GetKeyDown(key, false))
            {
                return true;
            }
        }

        if (!string.IsNullOrEmpty(buttonName) && ZInput.instance != null &&
            ZInput.GetButtonDown(buttonName))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true while an IMGUI control has keyboard focus, the chat has focus or the console is
    /// visible, so that typing does not trigger journal hotkeys.
    /// </summary>
    internal static bool IsWritingText()
    {
        if (GUIUtility.keyboardControl != 0)
        {
            return true;
        }

        if (Chat.instance != null && Chat.instance.HasFocus())
        {
            return true;
        }

        if (Console.IsVisible())
        {
            return true;
        }

        return false;
    }

    private void Update()
    {
        if (_window == null || Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
        {
            return;
        }

        if (IsWritingText())
        {
            return;
        }

        // While the window is closed, an open menu, inventory or minimap blocks the hotkeys. Once
        // the window is open, the hotkeys can still close it.
        if (!_window.IsOpen)
        {
            if (Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen())
            {
                return;
            }
        }

        // The else-if chain handles at most one hotkey per frame, checking the journal key first,
        // then packs, then techniques.
        if (IsKeyDown(_keyJournal.Value, "MT_Journal_Open"))
        {
            if (_window.IsOpen)
            {
                _window.Close(FocusCloseReason.UserDismissed);
            }
            else
            {
                _window.Open(null);
            }
        }
        else if (IsKeyDown(_keyPacks.Value, "MT_Packs_Open"))
        {
            // The packs key closes the window only when the packs page is the one showing. On any
            // other page it switches to packs.
            if (_window.IsOpen && string.Equals(_window.ActivePageId, "packs", StringComparison.Ordinal))
            {
                _window.Close(FocusCloseReason.UserDismissed);
            }
            else
            {
                _window.Open("packs");
            }
        }
        else if (IsKeyDown(_keyTechniques.Value, "MT_Journal_Techniques"))
        {
            // If no provider is registered under "sword_techniques", the techniques key opens
            // "first_steps" instead.
            string pageId = MTFoundationPlugin.TryGetJournal(out IJournalPageRegistry registry) &&
                registry.TryGetProvider("sword_techniques", out _)
                    ? "sword_techniques"
                    : "first_steps";
            if (_window.IsOpen && string.Equals(_window.ActivePageId, pageId, StringComparison.Ordinal))
            {
                _window.Close(FocusCloseReason.UserDismissed);
            }
            else
            {
                _window.Open(pageId);
            }
        }
    }

    /// <summary>
    /// Page requests from the registry use the same window, player and death checks as Update, but
    /// ignore text input and other menus.
    /// </summary>
    private void OpenRequestedPage(string pageId)
    {
        if (_window == null || Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
        {
            return;
        }

        _window.Open(pageId);
    }

    /// <summary>
    /// Every field is set to null after it is released, so the second call from OnDestroy disposes
    /// or unsubscribes nothing twice.
    /// </summary>
    private void OnDisable()
    {
        if (Current == this)
        {
            Current = null;
        }
        _chronicleRegistration?.Dispose();
        _chronicleRegistration = null;
        _chronicleService = null;
        if (_pageRegistry != null)
        {
            _pageRegistry.PageOpenRequested -= OpenRequestedPage;
        }
        _guideRegistration?.Dispose();
        _guideRegistration = null;
        _settingsRegistration?.Dispose();
        _settingsRegistration = null;
        _pageRegistry = null;
        _harmony?.UnpatchSelf();
        _harmony = null;
    }

    private void OnDestroy()
    {
        OnDisable();
        // Releases the static resources of the usage rows and the icons after the per-enable
        // teardown.
        JournalUsageRow.Release();
        JournalIcons.Release();
    }
}
