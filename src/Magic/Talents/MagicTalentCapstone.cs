/*
 * Decides for each cast whether a talent capstone boost applies, then carries that decision to the
 * damage, healing, shield and summon hooks. Prepare reads the caster's per-player timing state and
 * talent modifiers, picks at most one boost and a mana cost factor, and returns a receipt. Commit
 * then stamps cast times and cooldowns into that state. While an effect resolves, the receipt is
 * exposed through the static Current field, or it is stored on a projectile and swapped in by the
 * Harmony patches when that projectile hits. Each boost fires at most once per receipt, because
 * every consumer checks and sets the shared Consumed flag.
 */
using HarmonyLib; using System; using System.Collections.Generic; using PRIRONOR.Magic.Definitions; using PRIRONOR.Magic.Execution.SupportParity; using PRIRONOR.Magic.Progression; using UnityEngine;
namespace PRIRONOR.Magic.Talents {
    internal static class MagicTalentCapstone {
        /// <summary>
        /// Current is the receipt the effect hooks read for the cast being resolved. SuppressDirect
        /// makes DirectMultiplier ignore Current and return 1.
        /// </summary>
        internal static MagicTalentCast Current; internal static bool SuppressDirect;
        /// <summary>
        /// Only the local player gets a state component. It is created on first use and reused
        /// afterwards, so its timers persist across casts.
        /// </summary>
        internal static MagicTalentCapstoneState Attach(Player player) { if (player == null || player != Player.m_localPlayer) return null; return player.GetComponent<MagicTalentCapstoneState>() ?? player.gameObject.AddComponent<MagicTalentCapstoneState>(); }
        internal static MagicTalentCast Prepare(Player player, MagicSpellDefinition spell, Character target) {
            MagicTalentCapstoneState state = Attach(player); if (state == null || spell == null) return null;
            // Tick runs before any readiness check, so any movement since the last call pushes
            // LastMove forward and blocks the overload boost.
            state.Tick(player); MagicTalentCast receipt = new MagicTalentCast { Caster = player, State = state, School = spell.School };
            // Direct eligibility covers instant offensive spells (not sustained, no duration) plus
            // two named utility spells. It is computed before the Burst gate, so Fire focus
            // scaling in DirectMultiplier still works without Burst.
            receipt.DirectEligible = MagicTalentCapstoneRules.DirectCast(spell.Role == SpellRole.Offensive, spell.Sustained, spell.Duration) ||
                (spell.Role == SpellRole.Utility && !spell.Sustained && MagicTalentCapstoneRules.HasPrimaryImpact(spell.Id));
            // Without the Burst talent for the spell's school, or for a sustained spell, the
            // receipt carries no boost and keeps the default cost factor of 1.
            if (!MagicTalentProvider.Instance.For(player, (int)spell.School).Burst || spell.Sustained) return receipt;
            float now = Time.time;
            // The branches are exclusive and tried in this order: offensive, healing, barrier,
            // summoning. Overload needs its cooldown expired and three seconds both standing still
            // and without casting.
            if (receipt.DirectEligible && MagicTalentCapstoneRules.Offensive(spell.School) && MagicTalentCapstoneRules.OverloadReady(now, state.LastMove, state.LastCast, state.OffensiveNext)) receipt.DirectBoost = true;
            // effectiveness.explicit_target_only: mastery curative boosts bind explicit others only.
            else if (spell.School == MagicSchool.Healing && MagicTalentCapstoneRules.DirectHeal(spell.Id) && target != null && target != player && MagicTalentCapstoneRules.LowHealth(target.GetHealth(), target.GetMaxHealth()) && MagicTalentCapstoneRules.HealReady(now, state.LastHeal, state.HealNext)) receipt.HealingBoost = true;
            // effectiveness.explicit_target_only: a missing target falls back to the caster.
            else if (spell.School == MagicSchool.Barrier && MagicTalentCapstoneRules.Absorb(spell.Id) && now >= state.BarrierNext) { Character shielded = target != null ? target : (Character)player; receipt.BarrierBoost = MagicTalentCapstoneRules.LowHealth(shielded.GetHealth(), shielded.GetMaxHealth()); }
            else if (spell.School == MagicSchool.Summoning && MagicTalentCapstoneRules.CombatSummon(spell.Id) && !MagicTalentSummon.HasEnhanced(player)) receipt.SummonBoost = true;
            // Boosted casts cost more: a summon boost scales cost by 1.4, any other boost by 1.5,
            // and no boost leaves it at 1.
            receipt.Cost = receipt.SummonBoost ? 1.4f : receipt.DirectBoost || receipt.HealingBoost || receipt.BarrierBoost ? 1.5f : 1f;
            return receipt;
        }
        /// <summary>
        /// Call this after the cast goes through, with the receipt from Prepare. It records the
        /// cast time for the three-second idle check and the heal time for the twenty-second heal
        /// spacing. It also starts a 30 s overload or a 45 s heal or barrier cooldown for whichever
        /// boost was granted, whether or not that boost was consumed.
        /// </summary>
        internal static void Commit(MagicTalentCast receipt) { if (receipt == null) return; float now = Time.time; receipt.State.LastCast = now; if (receipt.School == MagicSchool.Healing) receipt.State.LastHeal = now; if (receipt.DirectBoost) receipt.State.OffensiveNext = now + 30f; if (receipt.HealingBoost) receipt.State.HealNext = now + 45f; if (receipt.BarrierBoost) receipt.State.BarrierNext = now + 45f; }
        /// <summary>
        /// Fire spells with direct eligibility get Focus scaling from FireFocusMultiplier. If the
        /// receipt holds an unconsumed overload, TakeDirect consumes it and doubles the result, so
        /// only the first call per receipt doubles. Example: Power 1.2 with Focus gives 1.28/1.2 ≈
        /// 1.067, and about 2.133 on the overload hit.
        /// </summary>
        internal static float DirectMultiplier(Player player, MagicSpellDefinition spell) { float multiplier = 1f; if (!SuppressDirect && Current != null && Current.DirectEligible && Current.Caster == player && spell != null && spell.School == MagicSchool.Fire) { MagicTalentModifiers modifiers = MagicTalentProvider.Instance.For(player, (int)spell.School); multiplier = MagicTalentCapstoneRules.FireFocusMultiplier(modifiers.Power, modifiers.Focus); } if (!SuppressDirect && Current != null && Current.Caster == player && Current.TakeDirect()) multiplier *= 2f; return multiplier; }
        /// <summary>
        /// Installs the given receipt as Current for this call and restores the previous one even
        /// if the call throws. A null receipt leaves Current as it was.
        /// </summary>
        internal static float DirectMultiplier(Player player, MagicSpellDefinition spell, MagicTalentCast receipt) { MagicTalentCast previous = Current; if (receipt != null) Current = receipt; try { return DirectMultiplier(player, spell); } finally { Current = previous; } }
        /// <summary>
        /// Returns 0.5 only for the two purify spells when their school has Burst, otherwise 0.
        /// </summary>
        internal static float Preparation(Player player, MagicSpellDefinition spell) { if (spell == null || !MagicTalentCapstoneRules.Purify(spell.Id) || !MagicTalentProvider.Instance.For(player, (int)spell.School).Burst) return 0f; return 0.5f; }
        /// <summary>
        /// Returns the talent range factor, plus 0.3 for purify spells with Burst. With no spell
        /// the factor is 1.
        /// </summary>
        internal static float DirectedRange(Player player, MagicSpellDefinition spell) { if (spell == null) return 1f; MagicTalentModifiers modifiers = MagicTalentProvider.Instance.For(player, (int)spell.School); return modifiers.Range + (MagicTalentCapstoneRules.Purify(spell.Id) && modifiers.Burst ? 0.3f : 0f); }
    }
    /// <summary>
    /// Pure rules and thresholds behind the capstone checks, holding no state of their own.
    /// </summary>
    internal static class MagicTalentCapstoneRules {
        internal const float FireFocusPowerBonus = .08f; internal const float DirectBoostPower = 2f; internal const float EmpoweredCastCost = 1.5f;
        /// <summary>
        /// Focus adds 0.08 to power, returned as a ratio to the current power: power 1 gives 1.08,
        /// and power 1.2 gives about 1.067.
        /// </summary>
        internal static float FireFocusMultiplier(float power, bool focus) { if (!focus) return 1f; return (power + FireFocusPowerBonus) / power; }
        internal static bool DirectCast(bool offensive, bool sustained, float duration) { return offensive && !sustained && duration <= 0f; }
        internal static bool HasPrimaryImpact(string id) { return id == "pilar_fuego" || id == "nova_ignea"; }
        internal static bool Offensive(MagicSchool school) { return school == MagicSchool.Fire || school == MagicSchool.Water || school == MagicSchool.Wind || school == MagicSchool.Earth || school == MagicSchool.Gravity; }
        internal static bool DirectHeal(string id) { return id == "curar" || id == "curacion_mayor"; }
        internal static bool Absorb(string id) { return id == "escudo_menor" || id == "barrera_flechas" || id == "barrera_reflectante"; }
        internal static bool Purify(string id) { return id == "antidoto" || id == "purificar"; }
        internal static bool CombatSummon(string id) { return id == "invocar_lobo" || id == "invocar_esqueletos" || id == "espiritus_fuego" || id == "llamada_enjambre" || id == "raiz_guardiana" || id == "invocar_golem" || id == "invocar_draken" || id == "invocar_dragon"; }
        /// <summary>
        /// Requires a positive maximum and positive health, so dead targets never count. 25 of 100
        /// gives 0.25 and qualifies; 30 of 100 does not.
        /// </summary>
        internal static bool LowHealth(float health, float maximum) { return maximum > 0f && health > 0f && health / maximum < .3f; }
        /// <summary>
        /// All three conditions must hold: the cooldown has expired, there has been no movement for
        /// 3 s, and there has been no cast for 3 s.
        /// </summary>
        internal static bool OverloadReady(float now, float lastMove, float lastCast, float next) { return now >= next && now - lastMove >= 3f && now - lastCast >= 3f; }
        /// <summary>
        /// The heal boost needs its cooldown expired and at least 20 s since the last
        /// Healing-school cast.
        /// </summary>
        internal static bool HealReady(float now, float lastHeal, float next) { return now >= next && now - lastHeal >= 20f; }
    }
}
namespace PRIRONOR.Magic.Talents {
    /// <summary>
    /// Per-player timers for the capstone checks. The Next fields start at 0, so every boost is
    /// ready at first. LastCast and LastHeal start at negative infinity, so their spacing checks
    /// pass at once.
    /// </summary>
    internal sealed class MagicTalentCapstoneState : MonoBehaviour {
        internal float LastMove; internal float LastCast = float.NegativeInfinity; internal float LastHeal = float.NegativeInfinity; internal float OffensiveNext; internal float HealNext; internal float BarrierNext; internal Character EnhancedSummon;
        private Vector3 _position;
        private void Awake() { _position = transform.position; LastMove = Time.time; }
        /// <summary>
        /// A shift above 0.001 units (squared distance 1e-6), death or teleporting all count as
        /// movement and reset the idle clock. Calls made with another player's object are ignored.
        /// </summary>
        internal void Tick(Player player) { if (player == null || player.gameObject != gameObject) return; Vector3 current = player.transform.position; if ((current - _position).sqrMagnitude > .000001f || player.IsDead() || player.IsTeleporting()) LastMove = Time.time; _position = current; }
        /// <summary>
        /// Disabling treats the moment as a fresh move, cast and heal, so the overload and heal
        /// boosts wait their 3 s and 20 s again. It also forgets the enhanced summon.
        /// </summary>
        private void OnDisable() { LastMove = LastCast = LastHeal = Time.time; EnhancedSummon = null; }
    }
    /// <summary>
    /// Receipt for one cast: the boost flags chosen by Prepare, the cost factor, and a single
    /// Consumed flag shared by all boosts.
    /// </summary>
    internal sealed class MagicTalentCast {
        internal Player Caster; internal MagicTalentCapstoneState State; internal MagicSchool School; internal bool DirectEligible, DirectBoost, HealingBoost, BarrierBoost, SummonBoost, Consumed; internal float Cost = 1f;
        /// <summary>
        /// Grants the overload once. Later calls, or calls after another boost has consumed the
        /// receipt, return false.
        /// </summary>
        internal bool TakeDirect() { if (!DirectBoost || Consumed) return false; Consumed = true; return true; }
    }
    internal static class MagicTalentEffects {
        /// <summary>
        /// Spell ids whose effect length scales with the Duration talent; combat summons scale as
        /// well.
        /// </summary>
        private static readonly HashSet<string> TimedEffects = new HashSet<string>(StringComparer.Ordinal) { "escudo_menor", "escudo_grupo", "barrera_flechas", "barrera_sagrada", "barrera_reflectante", "fortaleza_divina", "regeneracion", "curacion_total", "resistencia", "sangre_templada", "purga_absoluta", "piel_piedra", "pozo_gravitatorio", "lava", "haz_abrasador", "nova_ignea", "paso_viento" };
        /// <summary>
        /// Sustained, support, barrier, summoning and stone skin spells get no power scaling here
        /// and return 1.
        /// </summary>
        internal static float Power(Player player, MagicSpellDefinition spell) { return (spell.Sustained || spell.IsSupport || spell.Id == "piel_piedra" || spell.School == MagicSchool.Summoning || spell.School == MagicSchool.Barrier) ? 1f : MagicTalentProvider.Instance.For(player, (int)spell.School).Power; }
        /// <summary>
        /// Stone skin and the gravity well first replace the passed duration with a rank-based
        /// length. Duration scaling then applies if the id is timed.
        /// </summary>
        internal static float DurationSeconds(Player player, MagicSpellDefinition spell, float original) { if (spell.Id == "piel_piedra") original = BarrierSpellRules.StoneSkinSeconds(MagicProgressionRuntime.GetRank(player, spell.School)); else if (spell.Id == "pozo_gravitatorio") original = WorldParityRules.WellSeconds(MagicProgressionRuntime.GetRank(player, spell.School)); return (TimedEffects.Contains(spell.Id) || MagicTalentCapstoneRules.CombatSummon(spell.Id)) ? original * MagicTalentProvider.Instance.For(player, (int)spell.School).Duration : original; }
        /// <summary>
        /// Sustained spells keep base cost. Focus on detox purify spells takes off whatever is left
        /// under the 0.15 cap, at most 0.08: with CostReduction 0.10 it removes 0.05, and with none
        /// it removes 0.08.
        /// </summary>
        internal static float Cost(Player player, MagicSpellDefinition spell) { MagicTalentModifiers modifiers = MagicTalentProvider.Instance.For(player, (int)spell.School); if (spell.Sustained) return 1f; float focus = modifiers.Focus && spell.School == MagicSchool.Detox && MagicTalentCapstoneRules.Purify(spell.Id) ? Math.Min(.08f, Math.Max(0f, .15f - modifiers.CostReduction)) : 0f; return modifiers.Cost - focus; }
        /// <summary>
        /// Scales only while the current receipt is a Healing cast by this player, using Power plus
        /// 0.08 with Focus. The boost doubles the first heal on a non-caster target under 30%
        /// health and consumes the receipt.
        /// </summary>
        internal static float DirectHealing(Player player, Character target, float amount) { MagicTalentCast cast = MagicTalentCapstone.Current; if (cast == null || cast.Caster != player || cast.School != MagicSchool.Healing) return amount; MagicTalentModifiers modifiers = MagicTalentProvider.Instance.For(player, (int)MagicSchool.Healing); amount *= modifiers.Power + (modifiers.Focus ? .08f : 0f); if (cast != null && cast.HealingBoost && !cast.Consumed && target != player && target != null && MagicTalentCapstoneRules.LowHealth(target.GetHealth(), target.GetMaxHealth())) { cast.Consumed = true; amount *= 2f; } return amount; }
        /// <summary>
        /// Adjusts the status magnitude and length in place for the current receipt's caster. Timed
        /// kinds with no duration take the kind's default before the Duration talent applies.
        /// Barrier kinds from the Barrier school scale by Power plus 0.1 with Focus, and the boost
        /// then doubles the value but halves the duration, once.
        /// </summary>
        internal static void Status(Player player, Character target, SupportStatusKind kind, ref float value, ref float duration) { MagicTalentCast cast = MagicTalentCapstone.Current; if (cast == null || cast.Caster != player) return; MagicTalentModifiers modifiers = MagicTalentProvider.Instance.For(player, (int)cast.School); bool barrier = kind == SupportStatusKind.Shield || kind == SupportStatusKind.ArrowBarrier || kind == SupportStatusKind.ReflectiveBarrier || kind == SupportStatusKind.SacredBarrier || kind == SupportStatusKind.Fortress; bool timed = barrier || kind == SupportStatusKind.Resistance || kind == SupportStatusKind.Immunity || kind == SupportStatusKind.WarmBlood || kind == SupportStatusKind.Vigor || kind == SupportStatusKind.Regeneration; if (kind == SupportStatusKind.Regeneration && cast.School == MagicSchool.Healing) value *= modifiers.Power; if (timed) { if (duration <= 0f) duration = SupportStatusEffects.Duration(kind); duration *= modifiers.Duration; } if (barrier && cast.School == MagicSchool.Barrier) { value *= modifiers.Power + (modifiers.Focus ? .1f : 0f); if (cast.BarrierBoost && !cast.Consumed && target != null && MagicTalentCapstoneRules.LowHealth(target.GetHealth(), target.GetMaxHealth())) { cast.Consumed = true; value *= 2f; duration *= .5f; } } }
        internal static float ProjectileSpeed(Player player, MagicSpellDefinition spell) { return spell != null && spell.School == MagicSchool.Wind && MagicTalentProvider.Instance.For(player, (int)spell.School).Focus ? 1.1f : 1f; }
        /// <summary>
        /// Base 4 s, or 4.48 s with Focus, then scaled by Duration: Focus with Duration 1.1 gives
        /// about 4.93 s.
        /// </summary>
        internal static float WaterSlowSeconds(Player player) { MagicTalentModifiers modifiers = MagicTalentProvider.Instance.For(player, (int)MagicSchool.Water); return (modifiers.Focus ? 4.48f : 4f) * modifiers.Duration; }
        internal static float Area(Player player, MagicSchool school) { return school == MagicSchool.Gravity && MagicTalentProvider.Instance.For(player, (int)school).Focus ? 1.08f : 1f; }
    }
    /// <summary>
    /// Attached to a projectile to carry its receipt, spell and owner until impact.
    /// </summary>
    internal sealed class MagicTalentProjectile : MonoBehaviour { internal MagicTalentCast Receipt; internal MagicSpellDefinition Spell; internal Player Owner; }
    [HarmonyPatch(typeof(Projectile), "OnHit", typeof(Collider), typeof(Vector3), typeof(bool), typeof(Vector3))]
    internal static class MagicTalentProjectileImpact {
        internal static MagicTalentProjectile Active; internal static Character Target;
        /// <summary>
        /// Saves the prior Active and Target so nested hits can restore them. During OnHit they
        /// name this projectile's marker and the Character that owns the hit collider.
        /// </summary>
        static void Prefix(Projectile __instance, Collider collider, out Scope __state) { __state = new Scope { Previous = Active, PreviousTarget = Target }; Active = __instance != null ? __instance.GetComponent<MagicTalentProjectile>() : null; Target = collider != null ? collider.GetComponentInParent<Character>() : null; }
        /// <summary>
        /// Runs whether or not OnHit threw, restores the saved values, and returns the exception
        /// unchanged so it still propagates.
        /// </summary>
        static Exception Finalizer(Exception __exception, Scope __state) { Active = __state.Previous; Target = __state.PreviousTarget; return __exception; }
        private struct Scope { internal MagicTalentProjectile Previous; internal Character PreviousTarget; }
    }
    [HarmonyPatch(typeof(Character), nameof(Character.Damage), typeof(HitData))]
    internal static class MagicTalentProjectileDamage {
        static void Prefix(Character __instance, HitData hit) {
            MagicTalentProjectile active = MagicTalentProjectileImpact.Active;
            // Applies only to the hit resolved by the active projectile: a local owner, the
            // collided Character, the owner as attacker, and an enemy target. All other damage is
            // left untouched.
            if (active == null || active.Owner == null || active.Owner != Player.m_localPlayer || __instance != MagicTalentProjectileImpact.Target || hit == null || hit.GetAttacker() != active.Owner || !BaseAI.IsEnemy(active.Owner, __instance)) return;
            // Swaps in the projectile's receipt, since Current may hold a different cast by impact
            // time, and restores it afterwards. Any overload on the receipt is consumed by this
            // first qualifying hit.
            MagicTalentCast previous = MagicTalentCapstone.Current; MagicTalentCapstone.Current = active.Receipt; float multiplier = MagicTalentCapstone.DirectMultiplier(active.Owner, active.Spell); MagicTalentCapstone.Current = previous; hit.m_damage.Modify(multiplier);
        }
    }
}
