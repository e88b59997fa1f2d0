/*
 * Turns calls from creature AI into sword techniques performed by a Humanoid. Slash, Crescent and
 * FlyTechnique check the actor, pick a direction, turn the actor to face it and play its weapon
 * gesture and start effect. They then hand the flight to an NpcSwordWave component on the actor.
 * Area plays the same wind-up and forwards an area strike to NpcSwordVfx.Send. DrawArea, WaveSound
 * and AreaSound produce the matching sound and visuals, and DrawArea and WaveSound do nothing on a
 * headless server. Each launching path requires a live actor whose object is owned locally.
 */
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Techniques.Definitions;
using PRIRONOR.Weapons.Techniques.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Public
{
    public static class NpcSwordApi
    {
        /// <summary>
        /// Aims from a point 0.8 units ahead of the actor's center to the target's center, so the
        /// wave starts in front of the body. A missing or dead target, or one BaseAI does not count
        /// as an enemy, returns false before any effect plays.
        /// </summary>
        public static bool Slash(Character actor, Character target, float power)
        {
            // BaseAI.IsEnemy covers Alerted, charmed, and AI group relations. This makes
            // pacified or otherwise non-hostile creatures unable to damage by proximity.
            if (actor == null || target == null || target.IsDead() || !BaseAI.IsEnemy(actor, target))
                return false;
            return Fly(actor, target.GetCenterPoint() - (actor.GetCenterPoint() + actor.transform.forward * 0.8f),
                power, false);
        }

        /// <summary>
        /// Passes the caller's direction as given and launches the crescent moon technique instead
        /// of the air slash; Fly does the checks and normalizing.
        /// </summary>
        public static bool Crescent(Character actor, Vector3 direction, float power)
        {
            return Fly(actor, direction, power, true);
        }
        /// <summary>
        /// Launches a catalog technique at a target with power fixed at 1. Unlike Fly, it takes the
        /// wave definition from the caller. The trail-glow flag is true only for Sword-style
        /// definitions whose required rank is 5 or more.
        /// </summary>
        internal static bool FlyTechnique(Character actor, SwordTechniqueDefinition definition, Character target)
        {
            Humanoid humanoid = actor as Humanoid;
            if (humanoid == null || definition == null || target == null || actor.IsDead()
                || !actor.IsOwner())
                return false;
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (!IsMeleeWeapon(weapon))
                return false;
            Vector3 direction = target.GetCenterPoint() - (actor.GetCenterPoint() + actor.transform.forward * 0.8f);
            // A vector shorter than about 0.03 units has no usable heading, so nothing plays and
            // false is returned.
            if (direction.sqrMagnitude < 0.001f)
                return false;
            // Facing uses only the horizontal part of the aim, so a target straight above or below
            // leaves the look direction unchanged.
            Vector3 lookDirection = direction;
            lookDirection.y = 0f;
            if (lookDirection.sqrMagnitude > 0.001f)
                actor.SetLookDir(lookDirection.normalized, 0f);
            HumanoidCombatPresentationRegistry.TryPlayWeaponGesture(humanoid);
            weapon.m_shared.m_startEffect?.Create(actor.GetCenterPoint(), actor.transform.rotation, actor.transform);
            if (!GUIManager.IsHeadless())
            {
                WeaponTrailGlow.Apply(humanoid, new Color(.55f, .88f, 1f), .45f, .65f,
                    definition.Style == PRIRONOR.Weapons.Progression.SwordStyle.Sword && definition.RequiredRank >= 5, 2.2f);
            }
            // The component is added on first use and reused afterwards, so each actor keeps a
            // single NpcSwordWave.
            NpcSwordWave wave = actor.GetComponent<NpcSwordWave>() ?? actor.gameObject.AddComponent<NpcSwordWave>();
            return wave.Launch(definition, weapon, direction.normalized, 1f);
        }

        /// <summary>
        /// Shared path for Slash and Crescent. It rejects non-Humanoids, dead or remotely owned
        /// actors, a near-zero direction, and any power that is NaN, infinite or not above zero. It
        /// then runs the same wind-up as FlyTechnique and launches AirSlash or CrescentMoon with
        /// the caller's power, tinting the trail LunarBlue for the crescent.
        /// </summary>
        private static bool Fly(Character actor, Vector3 direction, float power, bool crescent)
        {
            Humanoid humanoid = actor as Humanoid;
            if (humanoid == null || actor.IsDead() || !actor.IsOwner() || direction.sqrMagnitude < .001f
                || float.IsNaN(power) || float.IsInfinity(power) || power <= 0f)
                return false;
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (!IsMeleeWeapon(weapon))
                return false;
            Vector3 lookDirection = direction; lookDirection.y = 0f;
            if (lookDirection.sqrMagnitude > .001f)
                actor.SetLookDir(lookDirection.normalized, 0f);
            HumanoidCombatPresentationRegistry.TryPlayWeaponGesture(humanoid);
            weapon.m_shared.m_startEffect?.Create(actor.GetCenterPoint(), actor.transform.rotation, actor.transform);
            if (!GUIManager.IsHeadless())
            {
                WeaponTrailGlow.Apply(humanoid,
                    crescent ? SwordTechniqueVfx.LunarBlue : new Color(.55f,.88f,1f), .45f, .65f, false, 2.2f);
            }
            NpcSwordWave wave = actor.GetComponent<NpcSwordWave>()
                ?? actor.gameObject.AddComponent<NpcSwordWave>();
            return wave.Launch(crescent ? SwordTechniqueCatalog.CrescentMoon : SwordTechniqueCatalog.AirSlash,
                weapon, direction.normalized, power);
        }

        /// <summary>
        /// A null item or missing shared data gives false. One- and two-handed item types count as
        /// melee unless their skill is Bows, so a bow in such a slot still fails.
        /// </summary>
        private static bool IsMeleeWeapon(ItemDrop.ItemData weapon)
        {
            if (weapon?.m_shared == null)
                return false;
            switch (weapon.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return weapon.m_shared.m_skillType != Skills.SkillType.Bows;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns false with no effect for shapes 2 and 4, and for a dead or remotely owned actor.
        /// A non-Humanoid actor skips the gesture but still sends the strike. Center and radius are
        /// forwarded unchecked.
        /// </summary>
        public static bool Area(Character actor, Vector3 center, float radius, int shape)
        {
            if (actor == null || actor.IsDead() || !actor.IsOwner()
                || shape == 4 || shape == 2)
                return false;
            Humanoid humanoid = actor as Humanoid;
            if (humanoid != null)
            {
                HumanoidCombatPresentationRegistry.TryPlayWeaponGesture(humanoid);
                humanoid.GetCurrentWeapon()?.m_shared?.m_startEffect?.Create(
                    humanoid.GetCenterPoint(), humanoid.transform.rotation, humanoid.transform);
            }
            NpcSwordVfx.Send(actor, center, radius, shape);
            return true;
        }

        /// <summary>
        /// Shapes 0, 1 and 3 play the technique sound and a burst whose arguments differ only for
        /// shape 1; every other shape plays the water sound. DrawArea calls this after its headless
        /// check.
        /// </summary>
        private static void AreaSound(Vector3 center, int shape)
        {
            var position = center + Vector3.up;
            if (shape == 0 || shape == 1 || shape == 3)
            {
                TechniqueAudio.Play(position, 0);
                if (shape == 0)
                    TechniqueAudio.Burst(position, 0, 6, .55f);
                else if (shape == 1)
                    TechniqueAudio.Burst(position, 0, 4, .4f);
                else
                    TechniqueAudio.Burst(position, 0, 6, .55f);
            }
            else SwordWaterAudio.Play(position);
        }

        internal static void WaveSound(Vector3 position, int shape)
        {
            if (GUIManager.IsHeadless())
                return;
            // Shape 12 uses the sonic launch sound; every other shape uses the technique sound.
            if (shape == 12)
                SwordSonicAudio.Launch(position);
            else
                TechniqueAudio.Play(position, 0);
        }

        internal static void DrawArea(Vector3 center, Vector3 forward, float radius, int shape)
        {
            if (GUIManager.IsHeadless())
                return;
            AreaSound(center, shape);
            // Shape 0 draws steel rings, 1 the current-dance visual and 3 dome slashes; any other
            // value draws the river-cut visual.
            switch (shape)
            {
                case 0: SwordTechniqueVfx.SpawnSteelStormRings(center, SwordTechniqueVfx.SteelBlue, radius); break;
                case 1: SwordTechniqueVfx.ExecuteCurrentDanceVfx(center, forward, radius); break;
                case 3: SwordTechniqueVfx.SpawnDomeSlashes(center, SwordTechniqueVfx.SteelBlue, radius); break;
                default: SwordTechniqueVfx.ExecuteRiverCutVfx(center, radius); break;
            }
        }
    }
}
