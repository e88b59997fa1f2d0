using PRIRONOR.Visuals;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx;

// Healing aura: a green "crosses" HealingVisual parented to the healed
// character, plus a glow attached to it. Skipped on headless servers and when
// custom effects are off; the object is destroyed shortly after the duration.

internal static class FairyHealingAura
{
    internal static void Show(Character target, float duration)
    {
        // There is nothing to draw on a headless server or with custom effects turned off.
        if (target == null || ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects)
            return;
        GameObject visual = new GameObject("MT_FairyHealingAura");
        // Parenting to the character makes the aura follow it. The particles themselves simulate
        // in world space.
        visual.transform.SetParent(target.transform, false);
        ArcaneAuraParticles.Attach(visual.transform, target, new Color(0.25f, 1f, 0.45f), duration);
        HealingVisual behaviour = visual.AddComponent<HealingVisual>();
        behaviour.style = HealingVisual.Style.Crosses;
        behaviour.color = new Color(0.25f, 1f, 0.45f, 0.85f);
        behaviour.duration = duration;
        // A minimum radius of 0.65 keeps the aura visible around thin characters.
        behaviour.radius = Mathf.Max(0.65f, target.GetRadius());
        behaviour.height = target.GetHeight();
        // The Glitter textures are not assigned because this aura only uses the Crosses style. The
        // ground glow texture goes unused.
        behaviour.crossTexture = MagicMaterials.Tex("heal_cross");
        behaviour.columnTexture = MagicMaterials.Tex("heal_column");
        behaviour.sparkTexture = MagicMaterials.Tex("heal_spark");
        behaviour.groundGlowTexture = MagicMaterials.Tex("heal_ground_glow");
        // The 2 s margin lets the last particles, which live up to 1.3 s past the bursts, finish
        // fading.
        Object.Destroy(visual, duration + 2f);
    }
}
