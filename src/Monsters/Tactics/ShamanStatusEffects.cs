/*
 * Defines the ward and root status effects and re-adds them from a creature's ZDO. Initialize
 * creates the shared ScriptableObject instances; until then, and after Shutdown, Restore adds
 * nothing. Restore gives each added effect the time left until its stored end tick. The ward
 * absorbs damage from its stored capacity and may reflect part of a melee hit; roots stop movement
 * and jumping.
 */
using System; using PRIRONOR.Monsters.Localization; using PRIRONOR.Monsters.MiniBosses; using UnityEngine;
namespace PRIRONOR.Monsters.Tactics
{
    /// <summary>Status effects applied by shaman powers.</summary>
    internal static class ShamanStatusEffects
    {
        internal static BarkWardEffect Bark; internal static RunicRootsEffect Roots;
        internal static void Initialize()
        {
            Bark = ScriptableObject.CreateInstance<BarkWardEffect>(); Bark.name = "MT_Monsters_BarkWard"; Bark.m_ttl = ShamanPowerRules.BarkSeconds;
            Bark.m_name = Tr.Token("bark_ward"); Bark.m_tooltip = Tr.Token("bark_ward_desc");
            Roots = ScriptableObject.CreateInstance<RunicRootsEffect>(); Roots.name = "MT_Monsters_RunicRoots"; Roots.m_ttl = ShamanPowerRules.RootSeconds;
            Roots.m_name = Tr.Token("runic_roots"); Roots.m_tooltip = Tr.Token("runic_roots_desc");
        }

        internal static void Restore(Character target, ZDO data, long clock)
        {
            // Treats a non-positive clock as unavailable.
            if (clock <= 0) return;
            SEMan manager = target.GetSEMan();
            // The HaveStatusEffect check stops repeated Restore calls from stacking a second copy.
            if (Bark != null && data.GetLong(ShamanEffectRpc.BarkEnd, 0L) > clock && data.GetFloat(ShamanEffectRpc.BarkLeft, 0f) > 0f && !manager.HaveStatusEffect(Bark.NameHash()))
            {
                // Example: an end tick 40,000,000 ticks ahead gives a 4 s lifetime.
                StatusEffect e = manager.AddStatusEffect(Bark); if (e != null) e.m_ttl = (float)TimeSpan.FromTicks(data.GetLong(ShamanEffectRpc.BarkEnd, 0L) - clock).TotalSeconds;
            }
            if (Roots != null && data.GetLong(ShamanEffectRpc.RootEnd, 0L) > clock && !manager.HaveStatusEffect(Roots.NameHash()))
            {
                StatusEffect e = manager.AddStatusEffect(Roots); if (e != null) e.m_ttl = (float)TimeSpan.FromTicks(data.GetLong(ShamanEffectRpc.RootEnd, 0L) - clock).TotalSeconds;
            }
        }

        internal static void Shutdown()
        { if (Bark != null) UnityEngine.Object.Destroy(Bark); if (Roots != null) UnityEngine.Object.Destroy(Roots); Bark = null; Roots = null; }
    }

    internal sealed class RunicRootsEffect : StatusEffect
    {
        /// <summary>
        /// Zeroes speed and jump for the effect's lifetime.
        /// </summary>
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 direction) { speed = 0f; }
        public override void ModifyJump(Vector3 baseJump, ref Vector3 jump) { jump = Vector3.zero; }
    }

    internal sealed class BarkWardEffect : StatusEffect
    {
        /// <summary>
        /// _reflection is one HitData reused for every reflected hit.
        /// </summary>
        ZNetView _view; HitData _reflection;
        public override void Setup(Character character) { base.Setup(character); _view = character.GetComponent<ZNetView>(); _reflection = new HitData(); }
        public override void OnDamaged(HitData hit, Character attacker)
        {
            // Capacity is spent only on the owner.
            if (hit == null || _view == null || !_view.IsValid() || !_view.IsOwner()) return;
            ZDO data = _view.GetZDO(); if (data.GetLong(ShamanEffectRpc.BarkEnd, 0L) <= MiniBossPowerMotor.Clock) return;
            float total = hit.GetTotalDamage(), physical = hit.GetTotalPhysicalDamage(), left = data.GetFloat(ShamanEffectRpc.BarkLeft, 0f);
            float absorb = ShamanPowerRules.Absorb(left, total);
            if (absorb <= 0f) return;
            // Scales the hit by the share not absorbed: a total of 50 with 30 absorbed keeps 0.4,
            // so 20 gets through. Absorb above zero implies a total above zero, so the division is
            // defined.
            data.Set(ShamanEffectRpc.BarkLeft, left - absorb); hit.m_damage.Modify(Mathf.Clamp01((total - absorb) / total));
            if (attacker != null && ShamanPowerRules.CanReflect(hit.m_ranged, BaseAI.IsEnemy(m_character, attacker), physical, (attacker.transform.position - m_character.transform.position).sqrMagnitude))
            {
                // Reflects 25% of the physical damage back as unblockable, undodgeable pierce from
                // the ward bearer; 40 physical returns 10.
                _reflection.m_damage = default(HitData.DamageTypes); _reflection.m_damage.m_pierce = physical * ShamanPowerRules.ReflectFraction;
                _reflection.m_point = attacker.GetCenterPoint(); _reflection.m_dir = (attacker.transform.position - m_character.transform.position).normalized;
                _reflection.m_ranged = true; _reflection.m_blockable = _reflection.m_dodgeable = false; _reflection.SetAttacker(m_character); attacker.Damage(_reflection);
            }
            // A drained ward clears its end tick and moves m_time past m_ttl to end the effect.
            if (left <= absorb)
			{
				data.Set(ShamanEffectRpc.BarkEnd, 0L); m_time = m_ttl + 1f;
			}
        }
    }
}
