/*
 * Plants a ground stake in front of the mace, hits hostiles in a frontal cone around the caster
 * once, then pulses light damage around the stake every half second until the cast runs out or its
 * gate is consumed. When one of the caster's own club hits lands on a hostile and the gate allows
 * it, the rod detonates: a bolt strikes the target, everything in range of the stake takes heavy
 * damage, and arcs jump to up to three more foes. ThunderCast holds the snapshot and group id for
 * one cast. It routes every hit through a ThunderDamage context, so the Character.Damage patches
 * can tell which cast dealt it.
 */
using PRIRONOR.Weapons.WeaponArts;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs.Thunder
{
    internal sealed class RodEffect : ThunderEffect
    {
        /// <summary>
        /// Built from the cast's start time and duration. TryDetonate decides whether a contact
        /// fires the rod, and Consumed ends Tick.
        /// </summary>
        private readonly RodGate _gate;
        private Vector3 _stake;
        /// <summary>
        /// Starts at zero, so the first Tick pulses at once and later ones follow every 0.5
        /// seconds.
        /// </summary>
        private float _next;
        /// <summary>
        /// Each detonated target is appended here and passed as the exclusion list, so later arcs
        /// skip former bolt targets.
        /// </summary>
        private readonly List<Character> _chain = new List<Character>(8);
        internal RodEffect(ThunderCast c) : base(c) { _gate = new RodGate(c.Started, c.Duration); }
        internal override void Begin()
        {
            // The anchor sits 0.7 units along Forward from the mace point and is snapped to the
            // ground by WeaponArtExecution.Ground.
            _stake = WeaponArtExecution.Ground(Cast.Mace.Point + Cast.Forward * 0.7f);
            Cast.Visual(ThunderLook.Stake, _stake, _stake + Vector3.up * 1.2f, 0.13f, Cast.Duration);
            // Cone 0.5 keeps targets whose flat direction has a dot of at least 0.5 with Forward,
            // about 60 degrees to either side, within 3 units plus their radius. With Power 100,
            // each hit deals 25 blunt and 25 lightning with push 25.
            Cast.Collect(Hits, Cast.Actor.GetCenterPoint(), 3f, 0.5f);
            for (int i = 0; i < Hits.Count; i++) Cast.Hit(Hits[i], 0.5f, 25f, physical:0.5f);
        }
        internal override bool Tick()
        {
            // Returning false makes the controller remove and dispose this effect.
            if (_gate.Consumed || Age >= Cast.Duration) return false;
            if (Time.time < _next) return true;
            _next = Time.time + 0.5f;
            // Cone -1 skips the facing test, so the pulse reaches all around the stake.
            Cast.Collect(Hits, _stake, Cast.Range, -1f);
            for (int i = 0; i < Hits.Count; i++)
            {
                // Power 100 gives 8 per pulse, split into 1.2 blunt and 6.8 lightning, with no
                // push.
                Cast.Hit(Hits[i], 0.08f, 0f, physical:0.15f);
                // Collect sorts targets nearest first, so every target is hit but arcs are drawn
                // only to the three closest.
                if (i < 3) Cast.Visual(ThunderLook.Arc, _stake + Vector3.up, Hits[i].GetCenterPoint(), 0.1f, 0.25f);
            }
            return true;
        }
        internal override void Contact(Character target, HitData hit)
        {
            // Only the caster's own club hits on hostile targets count.
            if (hit == null || hit.GetAttacker() != Cast.Actor || hit.m_skill != Skills.SkillType.Clubs || !Cast.Hostile(target)) return;
            // This uses full 3D distance against Range, unlike Collect, which uses flat distance
            // plus radius.
            bool onStake = (target.transform.position - _stake).sqrMagnitude <= Cast.Range * Cast.Range;
            // The third argument is true when the contact comes from this cast's own damage
            // context or from a context marked non-detonating. It is passed with the current time
            // and onStake.
            if (!_gate.TryDetonate(Time.time, onStake, ThunderDamage.Group == Cast.Group || !ThunderDamage.DetonatesRod)) return;
            Vector3 point = target.GetCenterPoint();
            Cast.Visual(ThunderLook.Bolt, point + Vector3.up * 8f, point, 0.18f, 0.3f);
            Cast.Collect(Hits, _stake, Cast.Range, -1f);
            // Power 100 gives 110 per target, 16.5 blunt and 93.5 lightning, with push 45.
            for (int i = 0; i < Hits.Count; i++) Cast.Hit(Hits[i], 1.1f, 45f);
            // Adding the target first keeps it out of the chain search below.
            _chain.Add(target);
            // Finds up to three hostiles within 7 units of the struck point, nearest first, with
            // no cone.
            Cast.Collect(Hits, point, 7f, -1f, 3, _chain);
            for (int i = 0; i < Hits.Count; i++)
            {
                Cast.Visual(ThunderLook.Arc, point, Hits[i].GetCenterPoint(), 0.12f, 0.3f);
                // Scale 0.4 with Power 100 gives 40 total at the default 15% blunt share.
                Cast.Hit(Hits[i], 0.4f, 0f);
            }
            Cast.Visual(ThunderLook.Stop, _stake, _stake, 0.1f, 0f);
        }
    }
    /// <summary>
    /// A snapshot of one art use, covering caster, weapon, aim, power, range, timing, a mace
    /// capture and a group id. Every hit and visual of the cast goes through it.
    /// </summary>
    internal sealed class ThunderCast
    {
        internal readonly Player Actor;
        internal readonly ItemDrop.ItemData Weapon;
        internal readonly Vector3 Origin, Forward;
        internal readonly float Power, Range, Duration, Started;
        internal readonly PRIRONOR.Weapons.Presentation.WeaponEmission Mace;
        internal readonly long Group;
        /// <summary>
        /// One HitData is reused for every Hit. Attacker and derived mark are set once here, and
        /// the other fields are rewritten on each call.
        /// </summary>
        private readonly HitData _hit = new HitData();
        internal ThunderCast(WeaponArtExecution e)
        {
            Actor = e.Player; Weapon = Actor.GetCurrentWeapon();
            // Power is floored at 1, so a zero-damage execution still scales to nonzero hits.
            Origin = e.Position; Forward = e.Forward; Power = Mathf.Max(1f, e.Damage.GetTotalDamage());
            Range = e.Range; Duration = e.EffectDuration; Started = Time.time;
            // A fresh id for each cast. It tags the visuals sent by RPC and the ThunderDamage
            // context around each hit.
            Group = ThunderVisualRpc.NextGroup();
            Mace = PRIRONOR.Weapons.Presentation.WeaponEmission.Capture(Actor);
            _hit.SetAttacker(Actor);
            PRIRONOR.Foundation.Public.Combat.BasicAttackClassification.MarkDerived(_hit, Group);
        }
        /// <summary>
        /// The controller drops the effect as soon as this turns false, for example after a weapon
        /// swap or death.
        /// </summary>
        internal bool Valid { get { return Actor != null && Actor.IsOwner() && !Actor.IsDead() && !Actor.IsTeleporting() && Actor.GetCurrentWeapon() == Weapon; } }
        internal bool Hostile(Character target) { return WeaponArtExecution.Hostile(Actor, target); }
        internal void Collect(List<Character> into, Vector3 origin, float range, float cone = -1f, int maximum = 64, List<Character> exclude = null, float verticalRange = 4f, bool requireSight = true)
        {
            into.Clear();
            IReadOnlyList<Character> catalog = PRIRONOR.Weapons.Runtime.SwordQuery.All;
            for (int index = 0; index < catalog.Count; index++)
            {
                Character target = catalog[index]; if (!Hostile(target) || exclude != null && exclude.Contains(target)) continue;
                // Range grows by the target's radius: range 3 and radius 1 accept a flat distance
                // of up to 4.
                Vector3 delta = target.GetCenterPoint() - origin; Vector3 flat = new Vector3(delta.x, 0f, delta.z); float reach = range + target.GetRadius();
                // The cone test is skipped for targets within 0.1 units flat. The sight ray starts
                // 0.2 above origin.
                if (flat.sqrMagnitude > reach * reach || Mathf.Abs(delta.y) > verticalRange || cone >= 0f && flat.sqrMagnitude > 0.01f && Vector3.Dot(flat.normalized, Forward) < cone || requireSight && Physics.Linecast(origin + Vector3.up * 0.2f, target.GetCenterPoint(), WeaponArtExecution.Obstacles, QueryTriggerInteraction.Ignore)) continue;
                // Insertion sort by squared 3D distance, walking back past farther entries. A slot
                // at or past maximum means the target is farther than all kept ones; otherwise it
                // is inserted and the farthest is trimmed. With maximum 3 and a full list, a new
                // nearest target lands at slot 0 and the fourth is dropped.
                float distance = delta.sqrMagnitude; int slot = into.Count;
                while (slot > 0 && (into[slot - 1].GetCenterPoint() - origin).sqrMagnitude > distance) slot--;
                if (slot >= maximum) continue; into.Insert(slot, target); if (into.Count > maximum) into.RemoveAt(into.Count - 1);
            }
        }
        internal void Hit(Character target, float scale, float push = 0f, bool stun = false, float physical = 0.15f, bool detonatesRod = true, int statusHash = 0)
        {
            if (!Valid || !Hostile(target)) return;
            HitData hit = _hit; hit.m_point = target.GetCenterPoint();
            hit.m_dir = WeaponArtExecution.Flat(target.transform.position - Actor.transform.position, Forward);
            hit.m_skill = Skills.SkillType.Clubs; hit.m_pushForce = push; hit.m_staggerMultiplier = 2f;
            // A stun overrides any given statusHash.
            hit.m_statusEffectHash = stun ? ThunderStun.Hash : statusHash;
            // A new DamageTypes clears the previous call's values from the shared hit.
            hit.m_damage = new HitData.DamageTypes();
            // physical is the blunt share and the rest is lightning: Power 50, scale 1 and
            // physical 0.15 give 7.5 blunt and 42.5 lightning.
            hit.m_damage.m_blunt = Power * scale * physical;
            hit.m_damage.m_lightning = Power * scale * (1f - physical);
            // Tags the damage with this group so the contact patch and RodEffect can recognise it.
            // The finally block restores the previous context even if damage throws.
            ThunderDamage.Context context = ThunderDamage.Enter(Group, detonatesRod);
            try { PRIRONOR.Weapons.Talents.WeaponTalents.Hit(Actor, target, hit, false); target.Damage(hit); }
            finally { ThunderDamage.Exit(context); }
        }
        internal void Visual(ThunderLook kind, Vector3 from, Vector3 to, float size = 0.1f, float seconds = 0.25f, Character first = null, Character second = null)
        {
            ThunderVisualRpc.Send(Actor, Group, kind, from, to, size, seconds, first, second);
        }
    }
}
