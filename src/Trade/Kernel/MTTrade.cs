/*
 * Plugin entry point for the trade module. Awake loads translations and icons and binds config. It
 * adds the market and bank windows only when not headless, defers bank registration until vanilla
 * prefabs exist, and applies Harmony patches. OnDisable undoes this: it closes the windows, resets
 * the RPC sessions, disposes the journal page and unpatches. Update drives NPC purchase handling
 * every frame and keeps trying to register the journal page until Foundation provides a journal.
 * Three Trader patches add a MarketTraderStore to each trader, send Alt+Use to the market window,
 * and append a hover hint.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Kernel;
using PRIRONOR.Trade.Bank;
using PRIRONOR.Trade.Career;
using PRIRONOR.Trade.Market;
using PRIRONOR.Trade.Localization;
using PRIRONOR.Trade.Public;
using PRIRONOR.Trade.Runtime;
using PRIRONOR.Trade.Valuation;

namespace PRIRONOR.Trade.Kernel;

[BepInPlugin(Guid, "MT Trade", Version)]
[BepInDependency("com.jotunn.jotunn", "2.30.2")]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
[BepInDependency("elriren.mt.foundation", "0.2.103")]
public sealed class MTTradePlugin : BaseUnityPlugin
{
    public const string Guid = "elriren.mt.trade";
    public const string Version = "0.4.24";

    /// <summary>
    /// Set to null after unpatching, so a second OnDisable run (OnDestroy calls it) skips the
    /// unpatch.
    /// </summary>
    Harmony _harmony;
    /// <summary>
    /// Registration handle; it stays null until Update manages to register, and is disposed in
    /// OnDisable.
    /// </summary>
    PRIRONOR.Foundation.Public.Journal.IJournalPageRegistration _journal;
    /// <summary>
    /// The patches check this and do nothing while it is null, that is, after the plugin is
    /// disabled.
    /// </summary>
    internal static MTTradePlugin Current { get; private set; }
    internal static BepInEx.Logging.ManualLogSource Log { get; private set; }

    void Awake()
    {
        Current = this;
        Log = Logger;
        Tr.Load();
        IconService.RegisterAssembly(typeof(MTTradePlugin).Assembly);
        // Icons and windows are client-only; a headless server skips them.
        if (!GUIManager.IsHeadless())
            IconService.GetIcon("trade");
        CoinStack.Bind(Config);
        if (!GUIManager.IsHeadless())
            gameObject.AddComponent<MarketTradeWindow>();
        if (!GUIManager.IsHeadless())
            gameObject.AddComponent<BankWindow>();
        // Bank counter registration waits for vanilla prefabs; OnDisable removes this
        // subscription.
        PrefabManager.OnVanillaPrefabsAvailable += RegisterBank;
        _harmony = new Harmony(Guid);
        ModulePatches.Apply(_harmony, GetType().Assembly, "MT.Trade");
        Logger.LogInfo($"MT Trade {Version} loaded.");
    }

    void OnDisable()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterBank;
        BankWindow.Instance?.Close(PRIRONOR.Foundation.Public.Focus.FocusCloseReason.PluginDisabled);
        BankApi.ResetSession();
        MarketTradeWindow.Instance?.Close(PRIRONOR.Foundation.Public.Focus.FocusCloseReason.PluginDisabled);
        MarketTradeSnapshotRpc.ResetSession();
        MarketTradeOperationRpc.ResetSession();
        NpcPurchaseRpc.ResetSession();
        _journal?.Dispose();
        _journal = null;
        _harmony?.UnpatchSelf();
        _harmony = null;
        // Clears the static reference only if it still points to this instance.
        if (Current == this)
            Current = null;
        Log = null;
    }

    /// <summary>
    /// Reuses the same teardown; handles already set to null make a repeat run skip those steps.
    /// </summary>
    void OnDestroy()
    {
        OnDisable();
    }

    void Update()
    {
        NpcPurchaseRpc.Update();
        // Retried every frame until Foundation exposes a journal, then registered once.
        if (_journal == null && MTFoundationPlugin.TryGetJournal(out var journal))
            _journal = journal.Register(new MerchantJournalPage());
    }

    void RegisterBank()
    {
        BankCounter.Register();
    }
}

/// <summary>Attaches a market store to every trader instance and initializes it on the server.</summary>
[HarmonyPatch(typeof(Trader), "Start")]
internal static class MarketTraderBootstrapPatch
{
    /// <summary>
    /// Each trader gets at most one store component. Store state is initialized only on the server,
    /// while clients just carry the component.
    /// </summary>
    static void Postfix(Trader __instance)
    {
        if (__instance == null || MTTradePlugin.Current == null)
            return;
        var store = __instance.GetComponent<MarketTraderStore>();
        if (store == null)
            store = __instance.gameObject.AddComponent<MarketTraderStore>();
        if (ZNet.instance != null && ZNet.instance.IsServer())
            store.InitializeOnServer();
    }
}

/// <summary>
/// Alt+Use on ANY vanilla trader instance opens the market window instead
/// of the sell/buy trade list. Plain Use and hold are untouched.
/// </summary>
[HarmonyPatch(typeof(Trader), "Interact")]
internal static class MarketTraderInteractionPatch
{
    /// <summary>
    /// Returning true lets vanilla Interact run. That happens for hold, plain Use, a non-local
    /// character, a disabled plugin, or a missing store or window. If Open fails, the vanilla trade
    /// list still opens.
    /// </summary>
    static bool Prefix(Trader __instance, Humanoid character, bool hold, bool alt, ref bool __result)
    {
        if (__instance == null || hold || !alt ||
            !(character is Player player) || player != Player.m_localPlayer ||
            MTTradePlugin.Current == null)
            return true;
        var store = __instance.GetComponent<MarketTraderStore>();
        var window = MarketTradeWindow.Instance;
        if (store == null || window == null)
            return true;
        __result = window.Open(store, player);
        return !__result;
    }
}

/// <summary>Hover text hint for traders that have a market store.</summary>
[HarmonyPatch(typeof(Trader), "GetHoverText")]
internal static class MarketTraderHoverPatch
{
    /// <summary>
    /// When the game's Localization exists, it turns $KEY_Use into the bound key; otherwise the raw
    /// hint text is appended.
    /// </summary>
    static void Postfix(Trader __instance, ref string __result)
    {
        if (__instance == null || __instance.GetComponent<MarketTraderStore>() == null)
            return;
        var hint = "\n[<color=yellow><b>Alt + $KEY_Use</b></color>] " + Tr.Get("market_open_action");
        __result += global::Localization.instance != null ? global::Localization.instance.Localize(hint) : hint;
    }
}
