using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Weapons.WeaponArts;
using UnityEngine;

namespace PRIRONOR.Weapons.Npc
{
    /// <summary>NPC weapon arts for clubs, knives, axes, polearms, spears, bows and crossbows: the shared range and
    /// damage rules the player's weapon arts use, executed server-side against enemies inside the reach.
    /// Each art has its own stamina cost, an unlock tier and a randomized cooldown; bows and crossbows
    /// charge a held shot first.</summary>
    internal sealed class NpcWeaponArts
    {
        private readonly Humanoid _actor;
        /// <summary>
        /// Channeling is exactly "a bow weapon is held", so Cancel ends it.
        /// </summary>
        internal bool IsChanneling => _bowWeapon != null;
        private float _readyAt;
        private Character _bowTarget;
        private ItemDrop.ItemData _bowWeapon;
        private readonly UnityEngine.Vector3[] _impacts = new UnityEngine.Vector3[1];
        private readonly NpcPowershotCharge _bowCharge = new NpcPowershotCharge();
        /// <summary>
        /// Clears the target, weapon and charge together so a later shot starts fresh.
        /// </summary>
        internal void Cancel() { _bowTarget = null; _bowWeapon = null; _bowCharge.Reset(); }   // the held charge stops with the action
        private readonly HitData _hit = new HitData();
        // Layers that block line of sight for an art.
        private static readonly int Walls = UnityEngine.LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle");

        internal NpcWeaponArts(Humanoid actor) { _actor = actor; }

        /// <summary>Try the actor's weapon art at this rank/target/stamina; true when it activated or is still
        /// charging. False = decline (wrong weapon or tier, out of reach, broke, blocked, or the actor cannot
        /// act), so the caller falls through to the plain attack.</summary>
        internal bool Tick(Character target, int rank, NpcStaminaReserve stamina, float dt)
        {
            // Any of these states ends a running charge, not just a new art.
            if (target == null || target.IsDead() || _actor == null || _actor.IsDead() || !_actor.IsOwner()
                || _actor.IsStaggering() || _actor.InDodge() || _actor.IsSwimming() || !BaseAI.IsEnemy(_actor, target)) { Cancel(); return false; }
            if (Time.time < _readyAt || PRIRONOR.Foundation.Public.Npc.ActorConcealment.IsHidden(target) || !PRIRONOR.Foundation.Public.Npc.ActorConcealment.MayAutoAttack(_actor)) { Cancel(); return false; }
            ItemDrop.ItemData weapon = _actor.GetCurrentWeapon(); if (weapon?.m_shared is null) { Cancel(); return false; }
            // Switching target or weapon mid-draw abandons the shot.
            if (IsChanneling && (_bowTarget != target || _bowWeapon != weapon)) { Cancel(); return false; }
            Skills.SkillType skill = weapon.m_shared.m_skillType;
            // Arts unlock and scale on the mastery tier, so ranks 3–5 all act as tier 3.
            int tier = NpcTechniqueRules.MasteryTier(rank);
            float distance = Vector3.Distance(_actor.transform.position, target.transform.position);
            float cost;
            float unlockRank;
            float reach;
            float multiplier;
            switch (skill)
            {
                case Skills.SkillType.Clubs:
                    cost = 24f; unlockRank = 1f;
                    reach = Weapons.Clubs.ClubQuakeRules.Range(tier);
                    multiplier = Weapons.Clubs.ClubQuakeRules.DamageMultiplier(tier, 1f);
                    break;
                case Skills.SkillType.Knives:
                    cost = 22f; unlockRank = 2f;
                    reach = Weapons.Knives.KnifeFanRules.Range(tier);
                    multiplier = Weapons.Knives.KnifeFanRules.DamageMultiplier(tier, 1f);
                    break;
                case Skills.SkillType.Axes:
                    cost = 28f; unlockRank = 2f;
                    reach = Weapons.Axes.AxeWhirlRules.Range(tier);
                    multiplier = Weapons.Axes.AxeWhirlRules.DamageMultiplier(tier, 1f);
                    break;
                case Skills.SkillType.Polearms:
                    cost = 22f; unlockRank = 1f;
                    reach = Weapons.Polearms.AtgeirSweepRules.Range(tier);
                    multiplier = Weapons.Polearms.AtgeirSweepRules.DamageMultiplier(tier, 1f);
                    break;
                case Skills.SkillType.Spears:
                    cost = 12f; unlockRank = 1f;
                    reach = 6f;
                    multiplier = 1.4f;
                    break;
                case Skills.SkillType.Bows:
                case Skills.SkillType.Crossbows:
                    // MasteryTier only reaches 7 at god rank, so lower tiers never charge a shot.
                    cost = 40f; unlockRank = 7f;   // god tier only
                    reach = 120f;
                    multiplier = 3f;
                    break;
                default:
                    // Returns without Cancel; a charge can't be held here, since the weapon change
                    // was caught above.
                    return false;   // every remaining weapon uses its normal attacks
            }
            if (tier < unlockRank || distance > reach || !stamina.CanSpend(cost)) { Cancel(); return false; }
            // A blocked line to the target cancels even an ongoing charge.
            if (Physics.Linecast(_actor.GetCenterPoint(), target.GetCenterPoint(), Walls, QueryTriggerInteraction.Ignore)) { Cancel(); return false; }
            Vector3 facing = Vector3.ProjectOnPlane(target.transform.position - _actor.transform.position, Vector3.up).normalized;
            _actor.SetLookDir(facing);

            // Bows and crossbows: a held charge that plants the actor on the same target and weapon;
            // the shot resolves once the charge completes.
            if (skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows)
            {
                if (!IsChanneling)
                {
                    // The first tick only starts the charge; no damage or stamina is spent yet.
                    _bowTarget = target; _bowWeapon = weapon; _bowCharge.Reset();
                    INpcFactService facts; if (PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetNpcFacts(out facts)) facts.Publish(_actor, NpcFactKind.Cast, "$mtsword_bow_god_name");   // announced as the charge starts
                    _actor.SetMoveDir(Vector3.zero);   // the actor plants the moment it starts the shot
                    return true;
                }
                _actor.SetMoveDir(Vector3.zero);   // the draw holds its ground
                // Until the charge completes each tick reports success, so the caller keeps
                // channeling.
                if (!_bowCharge.Advance(dt)) return true;
                // The charge is cleared before the strike, so this shot ends the channel whatever
                // the outcome.
                Cancel();
            }

            // Strike set: clubs and axes hit every enemy inside the reach; the other arts hit the target only.
            bool all = skill == Skills.SkillType.Clubs || skill == Skills.SkillType.Axes;
            List<Character> candidates = Weapons.Runtime.SwordQuery.All;
            int struck = 0;
            for (int i = 0; i < candidates.Count; ++i)
            {
                Character candidate = candidates[i];
                if (candidate == null || candidate.IsDead() || !BaseAI.IsEnemy(_actor, candidate)) continue;
                Vector3 offset = candidate.GetCenterPoint() - _actor.GetCenterPoint();
                // The candidate's radius is added, so large bodies are hit at their edge.
                if (offset.magnitude > reach + candidate.GetRadius()) continue;
                if (Mathf.Abs(offset.y) > 3f && skill != Skills.SkillType.Bows && skill != Skills.SkillType.Crossbows) continue;   // same level only — no fanning enemies on the roof
                if (!all && candidate != target) continue;
                // Each extra target needs its own clear line, not just the main target.
                if (Physics.Linecast(_actor.GetCenterPoint(), candidate.GetCenterPoint(), Walls, QueryTriggerInteraction.Ignore)) continue;
                _hit.m_damage = weapon.GetDamage();
                _hit.m_damage.Modify(multiplier);
                _hit.m_point = candidate.GetCenterPoint(); _hit.m_dir = offset.normalized;
                // Club hits on players carry no push and no stagger; everyone else gets the plain shape.
                bool poundPlayer = skill == Skills.SkillType.Clubs && candidate.IsPlayer();
                _hit.m_skill = skill;
                _hit.m_pushForce = poundPlayer ? 0f : 10f;
                _hit.m_staggerMultiplier = poundPlayer ? 0f : 1.5f;
                _hit.SetAttacker(_actor);
                candidate.Damage(_hit);
                ++struck;
                if (skill == Skills.SkillType.Clubs)
                    Weapons.Clubs.ClubEnemyMotion.Trigger(candidate, NpcTechniqueRules.MaceUsesGravity(rank) ? Weapons.Clubs.ClubEnemyMotion.Kind.GravityWellPull : Weapons.Clubs.ClubEnemyMotion.Kind.SeismicJolt, _actor.transform.position, 0.55f, _actor);
            }
            // Missing everyone costs no stamina but blocks retries for a second.
            if (struck == 0) { _readyAt = Time.time + 1f; return false; }
            PRIRONOR.Foundation.Public.Npc.ActorConcealment.Reveal(_actor);
            stamina.TrySpend(cost);
            // Cooldown is randomized by up to 25%: bows 24–30s, other arts 12–15s.
            _readyAt = Time.time + (skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows ? 24f : 12f) * UnityEngine.Random.Range(1f, 1.25f);
            // The visual: clubs via the quake or club pressure, axes via the whirl, bows via the god shot,
            // the rest through the shared weapon-art shapes.
            if (skill == Skills.SkillType.Clubs && NpcTechniqueRules.MaceUsesGravity(rank))
            {
                Weapons.Clubs.ClubQuakeVfxRpc.Broadcast(_actor.transform.position, reach);
                Weapons.Clubs.MacePowerPresentation.Pulse(_actor, _actor.GetCenterPoint(), 0.7f);
            }
            else if (skill == Skills.SkillType.Clubs)
                Weapons.WeaponArts.WeaponArtVfxRpc.Send(Weapons.WeaponArts.WeaponArtVfxRpc.Shape.ClubPressure, _actor.transform.position, facing, reach);
            else if (skill == Skills.SkillType.Axes)
                Weapons.Axes.AxeWhirlVfxRpc.Broadcast(_actor.transform.position, reach, 0);
            else if (skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows)
            {
                _impacts[0] = target.GetCenterPoint();
                // A single impact at the target, passed as a one-element array.
                Weapons.Bow.BowGodVfxRpc.Broadcast(_actor.GetCenterPoint(), _impacts[0], _impacts, 1);
            }
            else
            {
                WeaponArtVfxRpc.Shape shape = skill == Skills.SkillType.Knives ? WeaponArtVfxRpc.Shape.BladeFan
                        : (skill == Skills.SkillType.Polearms ? WeaponArtVfxRpc.Shape.Sweep : WeaponArtVfxRpc.Shape.WallThrust);
                WeaponArtVfxRpc.Send(shape, _actor.GetCenterPoint(), facing, reach);
            }
            return true;
        }
    }
}
