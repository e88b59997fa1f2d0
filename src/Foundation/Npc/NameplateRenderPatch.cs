/*
 * After each EnemyHud.UpdateHuds, queued nameplates are built first. Then vitals, badges and
 * speech layout are rendered in that order, each pass timed under its own PerfProbe scope.
 */
using HarmonyLib;
using PRIRONOR.Foundation.Public.Diagnostics;

namespace PRIRONOR.Foundation.Npc
{
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    internal static class NameplateRenderPatch
    {
        /// <summary>
        /// Probe ids are registered once, when the class is first initialised, and reused on every
        /// call.
        /// </summary>
        private static readonly int VitalsRender = PerfProbe.Register("Nameplate.Render.Vitals");
        private static readonly int BadgeRender = PerfProbe.Register("Nameplate.Render.Badges");
        private static readonly int SpeechReflow = PerfProbe.Register("Nameplate.Render.SpeechReflow");

        private static void Postfix(EnemyHud __instance)
        {
            NameplateFactory.Process(__instance);

            PerfProbe.Scope vitals = PerfProbe.Begin(VitalsRender);
            NpcVitalsView.RenderAll();
            PerfProbe.End(vitals);

            PerfProbe.Scope badges = PerfProbe.Begin(BadgeRender);
            NameplateBadgeView.RenderAll();
            PerfProbe.End(badges);

            PerfProbe.Scope speech = PerfProbe.Begin(SpeechReflow);
            NpcSpeechLayoutView.ReflowAll();
            PerfProbe.End(speech);
        }
    }
}
