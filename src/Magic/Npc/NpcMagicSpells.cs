/*
 * Turns a spell id into an NPC cast. Support spells go to their own handler, and curar heals the
 * caster. Each offensive id launches one or more projectiles with its own model, speed and damage
 * mix, scaled by power. Cast returns true only when the spell was applied or at least one
 * projectile was created. Aim supplies an arcing direction when ballistic aim is requested.
 */
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Magic.Casting;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution;
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;
namespace PRIRONOR.Magic.Npc {
    internal static class NpcMagicSpells
    {
        internal static bool CanSee(Character actor, Character target)
        { return NpcLineOfFire.CanSee(actor, target); }
        // Ballistic aim arcs the projectile from its launch point toward the target.
        internal static bool Cast(Humanoid actor, Character target, string id, float power, bool ballisticAim = false)
        {
            MagicSpellDefinition spell;
            if (!MagicSpellCatalog.TryGet(id, out spell)) return false;
            // Support spells run before the enemy check, and the caster becomes the target when
            // none is given.
            if (NpcSupportRules.Find(id) != null) return NpcSupportSpells.Cast(actor, target ?? actor, id, power);
            if (id == "curar")
            {
                // Both parts of the self-heal scale with power; power 1 and max health 300 heal
                // max(20, 45) = 45.
                actor.Heal(NpcMagicRules.HealAmount(20f * power, NpcMagicRules.SingleHealShare * power, actor.GetMaxHealth()), true);
                MagicFx.Visual("sfx_Potion_health_medium", actor.transform.position + Vector3.up, 1f);
                CharacterMagicVisuals.Heal(actor, 1.5f, default(Color), false);
                CharacterMagicVisuals.HealHand(actor.transform.position + Vector3.up * 1.5f + actor.transform.forward * 0.9f);
                return true;
            }
            // Every offensive spell below needs a living target that the caster's AI counts as an
            // enemy.
            if (target == null || target.IsDead() || !BaseAI.IsEnemy(actor, target)) return false;
            // One context is shared by every projectile of a single cast.
            MagicCastContext context = new MagicCastContext(power, 1f, 0);
            if (id == "bala_piedra")
            {
                Vector3 origin = HumanoidChargeOrigin.For(actor), delta = target.GetCenterPoint() - origin;
                // Stone shots start at the charge origin and aim straight at the target's center
                // unless ballistic aim is on.
                return MagicFx.Projectile(actor, spell, context, "MT_BalaPiedra", ballisticAim ? Aim(spell, origin, target.GetCenterPoint(), 35f) : delta, 35f, MagicFx.Damage(power, MagicPowerRules.Base(0), 0f, MagicPowerRules.Base(0) * 0.5f, 0, 0, 0, 0, 0f), 30f, origin, null, 0.55f, 0f, 1f, ProjectileLook.Default, 1f) != null;
            }
            // Spells using this vector aim from a point 1.5 up and 0.9 ahead of the caster, not
            // from the charge origin.
            Vector3 aimDelta = target.GetCenterPoint() - (actor.transform.position + Vector3.up * 1.5f + actor.transform.forward * 0.9f);
            if (id == "bola_fuego")
            {
                Vector3 origin = HumanoidChargeOrigin.For(actor) + Vector3.up * 0.6f;
                // The origin is passed on only for ballistic shots; straight shots pass null.
                return MagicFx.Projectile(actor, spell, context, "staff_fireball_projectile", ballisticAim ? Aim(spell, origin, target.GetCenterPoint(), FireballSpellRules.Speed) : aimDelta, FireballSpellRules.Speed, MagicFx.Damage(power, FireballSpellRules.Blunt, 0f, 0f, FireballSpellRules.Fire, 0f, 0f, 0f, 0f), 0f, ballisticAim ? (Vector3?)origin : null) != null;
            }
            if (id == "tormenta_fuego")
            {
                bool any = false;
                // Fires three shots turned -8, 0 and 8 degrees about the vertical; the cast counts
                // as done if any one of them launches.
                for (int i = -1; i <= 1; i++) any |= MagicFx.Projectile(actor, spell, context, "staff_fireball_projectile",
                    Quaternion.AngleAxis(i * 8f, Vector3.up) * aimDelta, 30f, MagicFx.Damage(power, 3f, 0f, 0f, MagicPowerRules.Base(3) * 0.6f, 0f, 0f, 0f, 0f), 0f) != null;
                return any;
            }
            if (id == "lanzas_tierra")
            {
                Vector3 origin = HumanoidChargeOrigin.For(actor), delta = target.GetCenterPoint() - origin;
                bool any = false;
                // Uses the same three-shot fan as the fire storm, but 6 degrees apart, faster and
                // from the charge origin.
                for (int i = -1; i <= 1; i++) any |= MagicFx.Projectile(actor, spell, context, "MT_BalaPiedra",
                    Quaternion.AngleAxis(i * 6f, Vector3.up) * delta, 38f, MagicFx.Damage(power, MagicPowerRules.Base(3) * 0.6f, 0f, MagicPowerRules.Base(3) * 0.3f, 0, 0, 0, 0, 0f), 30f, origin, null, 0.55f, 0f, 1f, ProjectileLook.Default, 1f) != null;
                return any;
            }
            if (id == "explosion") return MagicFx.Projectile(actor, spell, context, "staff_fireball_projectile", aimDelta, 30f, MagicFx.Damage(power, 10f, 0f, 0f, MagicPowerRules.Base(4) * 1.2f, 0f, 0f, 0f, 0f), 0f) != null;
            if (id == "canon_piedra")
            {
                Vector3 origin = HumanoidChargeOrigin.For(actor);
                return MagicFx.Projectile(actor, spell, context, "MT_CanonPiedra", target.GetCenterPoint() - origin, 40f, MagicFx.Damage(power, MagicPowerRules.Base(4) * 1.3f, 0f, MagicPowerRules.Base(4) * 0.4f, 0, 0, 0, 0, 0f), 80f, origin, null, 1f, 3.5f, 1f, ProjectileLook.Default, 1f) != null;
            }
            // Water bolts pass no origin and pass the name Wet to the projectile.
            if (id == "bala_agua")
                return MagicFx.Projectile(actor, spell, context, "staff_iceshard_projectile",
                    aimDelta, 28f, MagicFx.Damage(power, MagicPowerRules.Base(0) * 0.85f, 0f, 0f, 0, 0, 0, 0, 0f), 25f,
                    null, "Wet", 1f, 2.5f, 1f, ProjectileLook.WaterBall, -1f) != null;
            if (id == "lanza_hielo")
            {
                Vector3 origin = HumanoidChargeOrigin.For(actor);
                return MagicFx.Projectile(actor, spell, context, "dragon_ice_projectile", ballisticAim ? Aim(spell, origin, target.GetCenterPoint(), 35f) : aimDelta, 35f, MagicFx.Damage(power, 0f, 0f, MagicPowerRules.Base(2) * 0.5f, 0f, MagicPowerRules.Base(2), 0f, 0f, 0f), 0f, ballisticAim ? (Vector3?)origin : null, null, 1f, 0f, 1f, ProjectileLook.IceLance, -1f) != null;
            }
            // Offensive ids not handled above cast nothing.
            return false;
        }

        private static Vector3 Aim(MagicSpellDefinition spell, Vector3 origin, Vector3 point, float baseSpeed)
        {
            // Splits the offset into horizontal distance and height so the slope solver works in
            // two dimensions.
            Vector3 delta = point - origin, flat = new Vector3(delta.x, 0f, delta.z);
            float range = flat.magnitude, slope;
            // When no slope reaches the point at this speed and gravity, the plain straight offset
            // is used. Otherwise the result is the unit horizontal direction raised by the slope;
            // slope 0.5 climbs half a unit per unit across.
            return !MagicBallisticAimRules.TrySlope(range, delta.y, MagicProjectileRules.Speed(baseSpeed, 1f, 0), MagicProjectileRules.Gravity(spell, 1f, 0), out slope)
                ? delta : flat / range + Vector3.up * slope;
        }
    }
}
