/*
 * Turns the local player's saved saint choices into effect values for each weapon family. Each
 * query reads the A or B choice for one family and returns a rule constant. When that variant is
 * not chosen, it returns a neutral 1, the base value or false. OnShadowStep applies the knife
 * choice when a shadow-step window gains its first charge.
 */
using PRIRONOR.Weapons.Bow;
using PRIRONOR.Weapons.Axes;
using PRIRONOR.Weapons.Knives;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Techniques;
using PRIRONOR.Weapons.WeaponArts;
using UnityEngine;
namespace PRIRONOR.Weapons.MasteryArts
{
    internal static class SaintChoiceEffects
    {
        /// <summary>
        /// With no local player, every family reads as None.
        /// </summary>
        internal static SaintVariant Variant(string family) { var p = Player.m_localPlayer; return p == null ? SaintVariant.None : SaintChoiceRules.Load(p.m_customData, family); }
        internal static float CrescentDamage(string techniqueId) => techniqueId == "crescent_moon" && Variant("sword") == SaintVariant.A ? SaintChoiceRules.CrescentDoubleDamage : 1;
        internal static float CrescentReach(string techniqueId) => techniqueId == "crescent_moon" && Variant("sword") == SaintVariant.B ? SaintChoiceRules.CrescentWideReach : 1;
        internal static float DragonReach() => Variant("spear") == SaintVariant.A ? SaintChoiceRules.DragonReach : 1;
        internal static bool DragonBleeds() => Variant("spear") == SaintVariant.B;
        internal static float ReapArea() => Variant("polearm") == SaintVariant.A ? SaintChoiceRules.ReapArea : 1;
        internal static bool ReapPulls() => Variant("polearm") == SaintVariant.B;
        internal static bool AxeBounces() => Variant("axe") == SaintVariant.A;
        internal static float AxeBleed() => Variant("axe") == SaintVariant.B ? SaintChoiceRules.AxeDeepBleed : 1;
        internal static float CrushReach() => Variant("club") == SaintVariant.A ? SaintChoiceRules.CrushReach : 1;
        internal static float CrushStagger() => Variant("club") == SaintVariant.B ? SaintChoiceRules.CrushStagger : 1;
        /// <summary>
        /// Variant A replaces the base interval with 3.5 s, whatever the base is.
        /// </summary>
        internal static float EagleInterval(float baseSeconds) => Variant("bow") == SaintVariant.A ? SaintChoiceRules.EagleQuickInterval : baseSeconds;
        /// <summary>
        /// Variant B ignores the rules value and keeps 0.92 per pierced target, floored at 0.1.
        /// Three pierces give about 0.78, and 28 or more reach the floor.
        /// </summary>
        internal static float GodAttenuation(int pierced, float rulesValue) => Variant("bow") == SaintVariant.B ?
            Mathf.Max(.1f, Mathf.Pow(.92f, Mathf.Max(0, pierced))) : rulesValue;
        internal static void OnShadowStep(SwordPlayerSession session)
        {
            // Only the owning player applies this. Variant A adds the veil status for one second
            // and shares that duration; variant B restores 20 stamina.
            var p = session?.Player; if (p == null || !p.IsOwner()) return; var choice = Variant("knife");
            if (choice == SaintVariant.A)
            {
                var effect = p.GetSEMan()?.AddStatusEffect(KnifeVeilEffect.Hash, true, 0, 0, -1);
                if (effect != null) { effect.m_ttl = SaintChoiceRules.ShadowVeilSeconds; KnifeVeilNetwork.SetDuration(p, SaintChoiceRules.ShadowVeilSeconds); }
            }
            else if (choice == SaintVariant.B) p.AddStamina(SaintChoiceRules.ShadowStamina);
        }
    }
}
