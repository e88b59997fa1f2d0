/*
 * BepInEx entry point for the dialogue module. Awake loads translations, binds config, attaches
 * the DialogueDirector and, when a UI exists, the ConversationPanel, then applies the Harmony
 * patches. Two patches feed the director: each ZNet.Awake resets the session and registers the
 * dialogue RPCs, and each character death reaches the director before Character.OnDeath runs.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using PRIRONOR.Dialogue.Conversation;
using PRIRONOR.Dialogue.Kernel;
using PRIRONOR.Dialogue.Localization;
using PRIRONOR.Dialogue.Net;
using PRIRONOR.Dialogue.Runtime;
using PRIRONOR.Foundation.Public.Kernel;
using PRIRONOR.Foundation.Public.Icons;
using UnityEngine;

namespace PRIRONOR.Dialogue
{
    [BepInPlugin(Guid, "MT Dialogue", Version)]
    [BepInDependency("com.jotunn.jotunn", "2.30.2")]
    [BepInDependency("elriren.mt.foundation", "0.2.118")]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Minor)]
    public sealed class MTDialoguePlugin : BaseUnityPlugin
    {
        public const string Guid = "elriren.mt.dialogue"; public const string Version = "0.2.25";

        private Harmony _harmony;
        private DialogueDirector _director;
        private ConversationPanel _panel;

        private void Awake()
        {
            Tr.Load();
            DialogueConfig.Bind(Config);
            // The director lives on the plugin's own GameObject, and OnEnable/OnDisable switch it
            // on and off together with the plugin.
            _director = gameObject.AddComponent<DialogueDirector>();

            // Icono del catalogo; en servidor sin interfaz no existe panel que lo pida.
            IconService.RegisterAssembly(typeof(MTDialoguePlugin).Assembly);
            // Headless servers get no panel, so _panel stays null and the null checks below skip
            // it.
            if (!Jotunn.Managers.GUIManager.IsHeadless())
                _panel = gameObject.AddComponent<ConversationPanel>();

            // The Harmony instance is keyed by Guid, so UnpatchSelf in OnDestroy removes only this
            // module's patches.
            _harmony = new Harmony(Guid);
            ModulePatches.Apply(_harmony, typeof(MTDialoguePlugin).Assembly, "MT.Dialogue");
            Logger.LogInfo($"MT Dialogue {Version}: {DialogueDirector.Selector.Dictionary.Total} lines, " +
                           $"{DialogueDirector.Selector.Dictionary.Rejected.Count} keys set aside.");
        }

        private void OnEnable()
        {
            if (_director != null) _director.enabled = true;
            if (_panel != null) _panel.enabled = true;
        }

        private void OnDisable()
        {
            if (_director != null) _director.enabled = false;
            if (_panel != null) _panel.enabled = false;
        }

        private void OnDestroy() { _harmony?.UnpatchSelf(); }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class DialogueRpcPatch
    {
        private static void Postfix()
        {
            // Runs on every ZNet.Awake: the previous session's state is cleared, then the RPCs are
            // registered for the new ZNet.
            DialogueDirector.Instance?.ResetSession();
            DialogueRpc.Register();
            ConversationHold.Register();
        }
    }

    // Muere el líder / muere un aliado cercano.
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class DialogueDeathPatch
    {
        private static void Prefix(Character __instance)
        {
            // Does nothing while the Enabled entry is unbound or turned off. As a Prefix, it runs
            // before Character.OnDeath itself.
            if (__instance == null || DialogueConfig.Enabled == null || !DialogueConfig.Enabled.Value) return;
            DialogueDirector.Instance?.OnDeath(__instance);
        }
    }
}
