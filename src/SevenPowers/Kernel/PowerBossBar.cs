/*
 * Sets or clears a character's boss flag and, only when the flag actually changes, reaches into
 * the enemy HUD's private m_huds dictionary by reflection to remove that character's entry and
 * destroy its GUI object.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Kernel
{
    /// <summary>Märgib tegelase bossiks või tavaliseks ja eemaldab tema EnemyHud'i kirje, et HP riba luuakse uuesti.</summary>
    internal static class PowerBossBar
    {
        private static readonly FieldInfo HudsField = AccessTools.Field(typeof(EnemyHud), "m_huds");

        internal static void Apply(Character actor, bool hostile)
        {
            // Returning when the flag already equals hostile leaves an existing bar untouched on
            // repeated calls.
            if (actor == null || actor.m_boss == hostile) return;
            actor.m_boss = hostile;

            var hud = EnemyHud.instance;
            var huds = hud != null && HudsField != null ? HudsField.GetValue(hud) as System.Collections.IDictionary : null;
            // No HUD, no readable field or no entry for this actor means there is no bar to
            // discard; the new flag still stands.
            if (huds == null || !huds.Contains(actor)) return;
            var entry = huds[actor];
            huds.Remove(actor);
            var guiField = entry != null ? AccessTools.Field(entry.GetType(), "m_gui") : null;
            if (guiField != null && guiField.GetValue(entry) is GameObject gui && gui != null) Object.Destroy(gui);
        }
    }
}
