/*
 * Sets up bandit combat behavior and shows active bandit effects as local HUD status entries.
 * Enable registers five effect definitions with the actor effect registry under one disposable
 * handle, and Initialize builds one status-effect template per marker. Refresh skips markers whose
 * template is missing, so Initialize must run before any entry can appear. Refresh compares each
 * effect's stored end stamp with network time, and the two Harmony patches trigger it through the
 * bandit effects helper when object data is deserialized or its owner changes.
 */
using System;
using HarmonyLib;
using PRIRONOR.Guild.Localization;
using PRIRONOR.Foundation.Public.Presentation;
using UnityEngine;

namespace PRIRONOR.Guild.Encounters {
    internal static class GuildBanditCombat {
        /// <summary>
        /// Clears both circling timers and both circulate-while-charging flags; a null AI is left
        /// alone.
        /// </summary>
        internal static void Configure(MonsterAI ai) {
            if (ai == null) return;
            ai.m_circleTargetInterval = 0;
            ai.m_circleTargetDuration = 0;
            ai.m_circulateWhileCharging = false;
            ai.m_circulateWhileChargingFlying = false;
        }
    }

    internal static class GuildBanditStatusPresentation {
        /// <summary>
        /// Pairs a bandit effect with its template name and localization label; the label is also
        /// the registry definition id used in Enable, and the name matches that definition's marker
        /// name.
        /// </summary>
        sealed class Marker {
            internal readonly GuildBanditEffect Effect;
            internal readonly string Name, Label;
            internal StatusEffect Template;
            internal Marker(GuildBanditEffect effect, string name, string label) { Effect = effect; Name = name; Label = label; }
        }
        static readonly Marker[] Markers = { new Marker(GuildBanditEffect.Sand, "MT_Guild_BanditSand", "bandit_sand"), new Marker(GuildBanditEffect.Net, "MT_Guild_BanditNet", "bandit_net"), new Marker(GuildBanditEffect.Fury, "MT_Guild_BanditFury", "bandit_fury"), new Marker(GuildBanditEffect.Harden, "MT_Guild_BanditHarden", "bandit_harden"), new Marker(GuildBanditEffect.Sprint, "MT_Guild_BanditSprint", "bandit_sprint") };
        static IDisposable _registration;
        /// <summary>
        /// Returns early while a registration exists, so repeated calls register only once; Disable
        /// disposes and clears the handle so Enable can register again.
        /// </summary>
        internal static void Enable() { if (_registration != null) return; _registration = ActorEffectRegistry.Register("guild_bandits", new[] { new ActorEffectDefinition("bandit_sand", "effect_overwhelmed", 65, new[] { "MT_Guild_BanditSand" }, null, false), new ActorEffectDefinition("bandit_net", "effect_root", 65, new[] { "MT_Guild_BanditNet" }, null, false), new ActorEffectDefinition("bandit_fury", "effect_fury", 55, new[] { "MT_Guild_BanditFury" }, null, false), new ActorEffectDefinition("bandit_harden", "effect_shield", 50, new[] { "MT_Guild_BanditHarden" }, null, false), new ActorEffectDefinition("bandit_sprint", "effect_speed", 40, new[] { "MT_Guild_BanditSprint" }, null, false) }); }
        internal static void Disable() { _registration?.Dispose(); _registration = null; }
        /// <summary>
        /// Fills only missing templates, so a second call keeps the existing ones; the tooltip
        /// token is the label with a _desc suffix.
        /// </summary>
        internal static void Initialize() { foreach (var marker in Markers) if (marker.Template == null) { marker.Template = ScriptableObject.CreateInstance<BanditEffectMarker>(); marker.Template.name = marker.Name; marker.Template.m_name = Tr.Token(marker.Label); marker.Template.m_tooltip = Tr.Token(marker.Label + "_desc"); } }
        internal static void Shutdown() { Disable(); foreach (var marker in Markers) { if (marker.Template != null) UnityEngine.Object.Destroy(marker.Template); marker.Template = null; } }

        // Derive local HUD entries from the stored effect end stamps.
        internal static void Refresh(Character body) {
            // Only the owning, living character on a running network updates its entries.
            if (body == null || body.IsDead() || !body.IsOwner() || ZNet.instance == null) return;
            long now = ZNet.instance.GetTime().Ticks; var status = body.GetSEMan();
            foreach (var row in Markers) if (row.Template != null) {
                long end = GuildBanditEffects.EndStamp(body, row.Effect); StatusEffect current = status.GetStatusEffect(row.Template.NameHash());
                // Ticks are 100 ns, so an end stamp 30,000,000 ticks ahead leaves 3 seconds and
                // sets m_ttl to GetDuration() plus 3; once the stamp is reached, any shown entry
                // is removed.
                if (end <= now) { if (current != null) status.RemoveStatusEffect(current, true); }
                else { if (current == null) current = status.AddStatusEffect(row.Template); if (current != null) current.m_ttl = current.GetDuration() + (float)TimeSpan.FromTicks(end - now).TotalSeconds; }
            }
        }
    }

    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
    internal static class BanditEffectStateReceived { static void Postfix(ZDO __instance) => GuildBanditEffects.RefreshStatusOnLifecycle(__instance); }
    [HarmonyPatch(typeof(ZDO), "SetOwnerInternal")]
    internal static class BanditEffectOwnerChanged {
        /// <summary>
        /// Records the owner before the change so the postfix refreshes only when ownership
        /// actually moved.
        /// </summary>
        static void Prefix(ZDO __instance, out long __state) => __state = __instance.GetOwner();
        static void Postfix(ZDO __instance, long __state) { if (__state != __instance.GetOwner()) GuildBanditEffects.RefreshStatusOnLifecycle(__instance); }
    }
}
