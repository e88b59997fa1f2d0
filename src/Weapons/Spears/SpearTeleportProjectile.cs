/*
 * Throws the spear that a teleport lands at, and reports its hit to the owning runtime. Launch
 * builds the hit from the weapon and attack and spawns the projectile, keeping it only when this
 * peer owns its network view. It strips respawn, bounce and spawn-on-hit behaviour, then attaches
 * this component with the owner and the generation it was launched under. OnHit hands the impact
 * point to the owner, Cancel destroys the flight without reporting, and OnDisable and OnDestroy
 * report a flight that vanished before hitting through owner.Lost. Each path clears _owner first,
 * so the owner hears from a flight at most once.
 */
using System;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.WeaponArts;
using UnityEngine;

namespace PRIRONOR.Weapons.Spears
{
    internal sealed class SpearTeleportProjectile : MonoBehaviour
    {
        private SpearTeleportRuntime _owner;
        private Projectile _projectile;
        private ZNetView _view;
        private long _generation;

        internal static bool Launch(SpearTeleportRuntime owner, Attack attack, ItemDrop.ItemData weapon, long generation, SpearTeleportSettings settings,
            out SpearTeleportProjectile flight)
        {
            // Any false return leaves flight null.
            flight = null;
            GameObject prefab = attack.m_attackProjectile;
            if (prefab == null || prefab.GetComponent<Projectile>() == null)
            {
                return false;
            }

            SpearProjectionAttack.SpawnPoint(attack, out Vector3 origin, out Vector3 dir);
            if (!SpearTeleportLanding.Finite(origin) || !SpearTeleportLanding.Finite(dir) || dir.sqrMagnitude < 0.001f)
            {
                return false;
            }

            dir.Normalize();
            // If something blocks the line from the player's centre to the spawn point, the spear
            // starts 0.1 short of the blocker along its direction instead.
            if (Physics.Linecast(owner.Player.GetCenterPoint(), origin, out RaycastHit blocked, WeaponArtExecution.Obstacles, QueryTriggerInteraction.Ignore))
            {
                origin = blocked.point - dir * 0.1f;
            }

            Player player = owner.Player;
            // One random skill factor is shared by the push force and
            // SpearProjectionAttack.Modify.
            float factor = player.GetRandomSkillFactor(Skills.SkillType.Spears);
            HitData hit = new HitData
            {
                m_damage = weapon.GetDamage(),
                m_skill = Skills.SkillType.Spears,
                m_pushForce = weapon.m_shared.m_attackForce * attack.m_forceMultiplier * factor,
                m_staggerMultiplier = attack.m_staggerMultiplier,
                m_blockable = weapon.m_shared.m_blockable,
                m_dodgeable = weapon.m_shared.m_dodgeable,
                m_itemLevel = (short)weapon.m_quality,
                m_itemWorldLevel = (byte)weapon.m_worldLevel,
                m_toolTier = (short)weapon.m_shared.m_toolTier,
                m_backstabBonus = weapon.m_shared.m_backstabBonus,
                m_skillLevel = player.GetSkillLevel(Skills.SkillType.Spears),
                m_skillRaiseAmount = attack.m_raiseSkillAmount,
                m_hitType = HitData.HitType.PlayerHit,
                m_healthReturn = attack.m_attackHealthReturnHit,
                m_eitrAdd = attack.m_attackEitrAdd,
                m_variant = weapon.m_shared.m_hitVariant
            };
            // A chance of 1 or more applies the status effect without a random roll.
            if (weapon.m_shared.m_attackStatusEffect != null && (weapon.m_shared.m_attackStatusEffectChance >= 1f
                || UnityEngine.Random.value < weapon.m_shared.m_attackStatusEffectChance))
            {
                hit.m_statusEffectHash = weapon.m_shared.m_attackStatusEffect.NameHash();
            }

            hit.SetAttacker(player);
            SpearProjectionAttack.Modify(attack, hit, factor);
            player.GetSEMan().ModifyAttack(Skills.SkillType.Spears, ref hit);
            GameObject instance = UnityEngine.Object.Instantiate(prefab, origin, Quaternion.LookRotation(dir));
            Projectile projectile = instance.GetComponent<Projectile>();
            ZNetView view = instance.GetComponent<ZNetView>();
            // A valid view that another peer owns is left alone, while an instance with no view or
            // an invalid one is destroyed locally; either way the launch fails.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                if (view != null && view.IsValid())
                {
                    return false;
                }

                UnityEngine.Object.Destroy(instance);
                return false;
            }

            // Clearing these stops the projectile from dropping an item, spawning objects,
            // returning or bouncing on hit, and lets it stop on any surface, not only terrain.
            projectile.m_respawnItemOnHit = false;
            projectile.m_spawnItem = null;
            projectile.m_spawnOnHit = null;
            projectile.m_randomSpawnOnHit.Clear();
            projectile.m_spawnOnTtl = false;
            projectile.m_projectileReturn = false;
            projectile.m_bounce = false;
            projectile.m_onlyStopOnTerrain = false;
            projectile.m_hitMidFlight = false;
            // The lifetime bounds both the flight and the time the projectile stays after hitting,
            // and it stays after both static and dynamic hits.
            projectile.m_ttl = settings.Lifetime;
            projectile.m_stayTTL = settings.Lifetime;
            projectile.m_stayAfterHitStatic = true;
            projectile.m_stayAfterHitDynamic = true;
            projectile.Setup(player, dir * attack.m_projectileVel, attack.m_attackHitNoise, hit, null, null);
            TeleportSpearVisual.Tag(projectile);
            flight = instance.AddComponent<SpearTeleportProjectile>();
            flight._owner = owner;
            flight._projectile = projectile;
            flight._view = view;
            flight._generation = generation;
            projectile.m_onHit += flight.OnHit;
            // Durability drops once per throw by the weapon's drain scaled by the game rate.
            if (weapon.m_shared.m_useDurability)
            {
                weapon.m_durability -= weapon.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
            }

            weapon.m_shared.m_triggerEffect.Create(origin, Quaternion.LookRotation(dir), null, 1f, -1, player.GetZDOID());
            attack.m_triggerEffect.Create(origin, Quaternion.LookRotation(dir), null, 1f, -1, player.GetZDOID());
            return true;
        }

        private void OnHit(Collider collider, Vector3 point, bool water)
        {
            // Only the owning peer reports, and a flight that was already reported or cancelled
            // has no owner and returns.
            if (_owner == null || _view == null || !_view.IsValid() || !_view.IsOwner())
            {
                return;
            }

            SpearTeleportRuntime owner = _owner;
            // Cleared before calling out, so a destroy triggered during Impact does not also
            // report Lost.
            _owner = null;
            _projectile.m_onHit -= OnHit;
            owner.Impact(this, _generation, point, water);
        }

        internal void Cancel()
        {
            // Cleared first, so the OnDisable that follows the destroy does not report this flight
            // as lost.
            _owner = null;
            if (_projectile != null)
            {
                _projectile.m_onHit -= OnHit;
            }

            if (_view != null && _view.IsValid() && _view.IsOwner())
            {
                ZNetScene.instance?.Destroy(gameObject);
            }
        }

        /// <summary>
        /// Reached when the projectile is disabled or destroyed before a hit was reported;
        /// owner.Lost runs at most once because _owner is cleared.
        /// </summary>
        private void OnDisable()
        {
            SpearTeleportRuntime owner = _owner;
            _owner = null;
            if (_projectile != null)
            {
                _projectile.m_onHit -= OnHit;
            }

            if (owner != null)
            {
                owner.Lost(this);
            }
        }

        private void OnDestroy()
        {
            // Shares the OnDisable path; after an earlier disable it finds no owner and does
            // nothing more.
            OnDisable();
        }
    }
}
