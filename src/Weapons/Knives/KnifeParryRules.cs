/*
 * Decides whether the knife parry guard may start, arms it on the local player and strikes back at
 * a melee attacker, and separately builds a damage bonus for repeated knife hits on the same
 * target. KnifeParryRules holds the pure checks and rank scaling, and KnifeParryRuntime feeds them
 * live player state while storing only the time the next parry becomes available.
 * KnifePressureRuntime keeps one KnifePressureRules chain per target. KnifePressureContacts scales
 * a qualifying hit through that chain in Begin, and End must follow with the same scope to put the
 * saved damage back.
 */
using System;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.Techniques.AirSlash;
using PRIRONOR.Weapons.WeaponArts;
using static Skills;
using UnityEngine;
namespace PRIRONOR.Weapons.Knives;

/// <summary>Knife progression picked by value; high ranks widen its projection.</summary>
internal static class KnifeParryRules
{
    internal const string ActionId = "knife_parry";
    internal const int RequiredRank = 3;
    internal const float StaminaCost = 12f;
    internal const double CooldownSeconds = 10d;
    internal const float DurationSeconds = 1.2f;
    internal const float BaseRange = 5f;
    internal const float BaseDamageMultiplier = 1.4f;
    internal const float Knockback = 10f;
    internal const float Stagger = 3f;
    /// <summary>
    /// Checks run in a fixed order, so the first failure wins: weapon, then input sanity, then
    /// rank, then cooldown, then stamina. For example, a rank 4 player with 8 stamina who is still
    /// cooling down gets Cooldown, not InsufficientStamina.
    /// </summary>
    internal static KnifeParryAvailability Evaluate(bool knifeEquipped, int rank, float stamina, double now, double availableAt)
    {
        if (!knifeEquipped) return KnifeParryAvailability.WrongWeapon;
        if (!Finite(now) || !Finite(availableAt) || !Finite(stamina) || now < 0 || availableAt < 0 || rank < 0)
            return KnifeParryAvailability.InvalidState;
        if (rank < RequiredRank) return KnifeParryAvailability.NotLearned;
        return now < availableAt ? KnifeParryAvailability.Cooldown
            : stamina < StaminaCost ? KnifeParryAvailability.InsufficientStamina : KnifeParryAvailability.Ready;
    }
    /// <summary>
    /// The rank is first mapped through LegacyRank, and the ranks above the requirement are clamped
    /// to 0..5. Range and DamageMultiplier both grow from this value, so at the cap Range is 5 ×
    /// 1.3 = 6.5.
    /// </summary>
    internal static int ExcessRank(int rank) => Math.Max(0, Math.Min(5, MasteryLadderRules.LegacyRank(rank, RequiredRank) - RequiredRank));
    internal static float Range(int rank) => BaseRange * (1f + 0.06f * ExcessRank(rank));
    /// <summary>
    /// Excess 5 with skillFactor 1 gives 1.4 × 1.4 × 1.0 = 1.96, and excess 0 with skillFactor 0
    /// gives 1.4 × 0.6 = 0.84. A NaN or infinite skill factor counts as 0.
    /// </summary>
    internal static float DamageMultiplier(int rank, float skillFactor)
        => BaseDamageMultiplier * (1f + 0.08f * ExcessRank(rank)) * (0.6f + 0.4f * Clamp01(skillFactor));
    static float Clamp01(float value) => Finite(value) ? Math.Max(0f, Math.Min(1f, value)) : 0f;
    static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
/// <summary>One local guard and one received melee threat.</summary>
internal sealed class KnifeParryRuntime
{
    readonly SwordPlayerSession _session;
    /// <summary>
    /// Game time from which the next parry is allowed. It stays 0 until the first use, so a fresh
    /// runtime is never on cooldown.
    /// </summary>
    double _availableAt;
    internal KnifeParryRuntime(SwordPlayerSession session) => _session = session;
    internal float CooldownRemaining => Mathf.Max(0f, (float)(_availableAt - Time.timeAsDouble));
    internal bool IsGuarding => _session.Player != null && _session.Player.GetSEMan()?.HaveStatusEffect(KnifeCounterEffect.Hash) == true;
    internal KnifeParryAvailability Availability {
        get {
            var player = _session.Player;
            // Only the living, owned local player that is not teleporting or staggering may parry.
            // Anything else reports InvalidState before the rules run.
            if (player == null || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead() || player.IsTeleporting() || player.IsStaggering())
                return KnifeParryAvailability.InvalidState;
            return KnifeParryRules.Evaluate(player.GetCurrentWeapon()?.m_shared?.m_skillType == SkillType.Knives,
                _session.WeaponMastery.Rank(WeaponMasteryKind.Knives), WeaponTalents.Available(player), Time.timeAsDouble, _availableAt);
        }
    }
    internal bool TryExecute(out KnifeParryAvailability result)
    {
        result = Availability;
        // Only the zero value of the availability enum lets execution continue.
        if (result != 0)
            return false;
        var player = _session.Player;
        // The guard effect is added before any cost is paid. If the status effect manager is
        // missing or refuses the effect, no stamina is spent and no cooldown starts.
        if (player.GetSEMan()?.AddStatusEffect(KnifeCounterEffect.Hash, true) == null) {
            result = KnifeParryAvailability.InvalidState; return false;
        }
        player.UseStamina(WeaponTalents.Cost(player, KnifeParryRules.StaminaCost));
        _availableAt = Time.timeAsDouble + WeaponTalents.Cooldown(_session.Player, Skills.SkillType.Knives, KnifeParryRules.CooldownSeconds);
        _session.TrainWeapon(WeaponMasteryKind.Knives, KnifeParryRules.RequiredRank);
        // Rank is read after TrainWeapon, so the guard visual uses a range that includes any rank
        // gained by this use.
        float range = KnifeParryRules.Range(_session.WeaponMastery.Rank(WeaponMasteryKind.Knives));
        WeaponArtVfxRpc.Send(WeaponArtVfxRpc.Shape.Guard, player.transform.position + Vector3.up * 1.1f, player.transform.forward, range);
        return true;
    }
    internal void Counter(Character attacker)
    {
        var player = _session.Player;
        var weapon = player != null ? player.GetCurrentWeapon() : null;
        if (player == null || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead() || player.IsTeleporting()
            || weapon?.m_shared?.m_skillType != Skills.SkillType.Knives
            || attacker == null || attacker.IsDead() || attacker.IsTamed() || !BaseAI.IsEnemy(player, attacker)) return;
        int rank = _session.WeaponMastery.Rank(WeaponMasteryKind.Knives);
        float range = KnifeParryRules.Range(rank);
        Vector3 delta = attacker.transform.position - player.transform.position;
        // The attacker must stand within the rank-based range of the player. Comparing squared
        // lengths avoids a square root.
        if (delta.sqrMagnitude > range * range) return;
        // When the two positions nearly coincide, the direction falls back to the player's facing
        // instead of normalizing a near-zero vector.
        var dir = delta.sqrMagnitude > .001f ? delta.normalized : player.transform.forward;
        var damage = weapon.GetDamage();
        damage.Modify(KnifeParryRules.DamageMultiplier(rank, player.GetSkillFactor(Skills.SkillType.Knives)));
        _session.KnifeVeil.Cancel();
        MeleeArtEcho.Send(player, true);
        // The skill level is 8% of the scaled physical damage but never below 3. For example, 100
        // physical damage gives 8, and 25 gives 2, which is raised to 3.
        var hit = new HitData { m_damage = damage, m_point = attacker.GetCenterPoint(), m_dir = dir, m_skill = Skills.SkillType.Knives,
            m_pushForce = KnifeParryRules.Knockback, m_staggerMultiplier = KnifeParryRules.Stagger, m_statusEffectHash = RendingEffect.Hash,
            m_skillLevel = Mathf.Max(3f, damage.GetTotalPhysicalDamage() * 0.08f) };
        hit.SetAttacker(player); attacker.Damage(hit);
        WeaponArtVfxRpc.Send(WeaponArtVfxRpc.Shape.GuardImpact, attacker.GetCenterPoint(), dir, range);
    }
}
/// <summary>Each hit is scaled before Valheim reads its final damage value.</summary>
internal struct KnifePressureRules
{
    internal const int MaximumStacks = 10;
    internal const double LifetimeSeconds = 5d;
    internal const float DamagePerStack = 0.04f;
    internal int Stacks { get; private set; }
    internal double ExpiresAt { get; private set; }
    internal float Contact(double now)
    {
        // An unusable time returns the neutral multiplier and leaves the chain untouched.
        if (double.IsNaN(now) || double.IsInfinity(now) || now < 0) return 1f;
        // A chain whose last contact is at least LifetimeSeconds old restarts from zero. A default
        // chain expires at 0, so its first valid contact also starts from zero.
        if (now >= ExpiresAt) Stacks = 0;
        Stacks = System.Math.Min(MaximumStacks, Stacks + 1);
        ExpiresAt = now + LifetimeSeconds;
        // Three contacts within 5 s give 1.04, 1.08 and 1.12. Stacks stop at 10, so the multiplier
        // peaks at 1.4.
        return 1f + DamagePerStack * Stacks;
    }
}
/// <summary>
/// Fixed table of 64 targets held in parallel arrays, where _chains[i] belongs to _targets[i].
/// </summary>
internal sealed class KnifePressureRuntime
{
    const int Capacity = 64;
    readonly Character[] _targets = new Character[Capacity];
    readonly KnifePressureRules[] _chains = new KnifePressureRules[Capacity];
    int _next;
    internal float Contact(Character target, double now)
    {
        for (int i = 0; i < Capacity; i++)
            if (ReferenceEquals(_targets[i], target)) return _chains[i].Contact(now);
        int slot = -1;
        for (int i = 0; i < Capacity; i++)
            if (_targets[i] == null || now >= _chains[i].ExpiresAt) { slot = i; break; }
        // When all 64 slots are live, slots are evicted in rotation regardless of age.
        if (slot < 0) { slot = _next; _next = (_next + 1) % Capacity; }
        _targets[slot] = target;
        // Resetting the slot makes a new target start at one stack.
        _chains[slot] = default;
        return _chains[slot].Contact(now);
    }
}
internal static class KnifePressureContacts
{
    internal struct ContactScope { internal bool Applied; internal HitData.DamageTypes Damage; }
    internal static void Begin(Character __instance, HitData hit, out KnifePressureContacts.ContactScope __state)
    {
        __state = default;
        var player = Player.m_localPlayer;
        // A hit qualifies only when it is a knife hit by the owned, living local player with
        // positive physical damage, and the target is a living enemy that is neither a player nor
        // tamed.
        if (player == null || !player.IsOwner() || player.IsDead() || hit == null || hit.m_skill != Skills.SkillType.Knives
            || hit.GetAttacker() != player || hit.m_damage.GetTotalPhysicalDamage() <= 0
            || __instance == null || __instance.IsDead() || __instance.IsPlayer() || __instance.IsTamed() || !BaseAI.IsEnemy(player, __instance)) return;
        var session = MTSwordPlugin.Current?.Session;
        if (session?.Player != player) return;
        // Applied is set and the damage saved before the talent check. End therefore restores the
        // hit whenever Begin got this far, whether or not the damage was scaled.
        __state.Applied = true;
        __state.Damage = hit.m_damage;
        bool focused = WeaponTalentProvider.Instance.For(player, WeaponTalents.Index(Skills.SkillType.Knives)).Focus;
        if (focused)
            hit.m_damage.Modify(session.KnifePressure.Contact(__instance, Time.timeAsDouble));
    }
    internal static Exception End(HitData hit, KnifePressureContacts.ContactScope __state, Exception __exception)
    {
        // Restores the damage saved in Begin and passes the incoming exception back unchanged.
        if (__state.Applied && hit != null) hit.m_damage = __state.Damage;
        return __exception;
    }
}
