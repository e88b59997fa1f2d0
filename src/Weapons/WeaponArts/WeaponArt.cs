/*
 * Defines weapon techniques ("arts") and runs them. WeaponArtDefinition holds each art's fixed
 * numbers and its WeaponArtForm, and the catalogs look definitions up by id. A WeaponArtExecution
 * is built from a session and a definition. Its Capture snapshots the player's position, facing,
 * reach and damage, and a form's Execute coroutine then uses the execution's Cone, Radius, Line
 * and Target queries, which send each struck enemy through Hit. Two status effects add a spear
 * guard and a knife counter by rewriting incoming HitData for the player holding them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.WeaponArts;

internal static class WeaponArtActions
{
    /// <summary>
    /// Null or empty ids give null. Otherwise the echo catalog is searched first and the mastery
    /// catalog is the fallback, so an id in both resolves to the echo art.
    /// </summary>
    internal static WeaponArtDefinition Find(string id)
    {
        if (string.IsNullOrEmpty(id))
            return null;
        WeaponArtDefinition echo = EchoArtCatalog.Find(id);
        return echo != null ? echo : PRIRONOR.Weapons.MasteryArts.MasteryArtCatalog.Find(id);
    }

    /// <summary>
    /// Maps an art's skill to a loadout key; any skill not listed, including fists, falls to
    /// "weapon.fists".
    /// </summary>
    internal static string Loadout(WeaponArtDefinition d)
    {
        switch (d.Skill)
        {
            case Skills.SkillType.Swords: return "weapon.swords";
            case Skills.SkillType.Polearms: return "weapon.polearms";
            case Skills.SkillType.Spears: return "weapon.spears";
            case Skills.SkillType.Clubs: return "weapon.clubs";
            case Skills.SkillType.Knives: return "weapon.knives";
            case Skills.SkillType.Axes: return "weapon.axes";
            case Skills.SkillType.Bows: return "weapon.bows";
            default: return "weapon.fists";
        }
    }
}

/// <summary>
/// Immutable numbers and behaviour for one art, shared by every execution of it.
/// </summary>
internal sealed class WeaponArtDefinition
{
    internal readonly string Id;
    internal readonly string Icon;
    internal readonly Skills.SkillType Skill;
    internal readonly WeaponMasteryKind Mastery;
    internal readonly int Rank;
    internal readonly int Pulses;
    // Divides the strike cost; falls back to the pulse count.
    internal readonly int StrikeCostDivisor;
    internal readonly int Style;
    internal readonly float Stamina;
    internal readonly float Cooldown;
    internal readonly float Damage;
    internal readonly float Range;
    internal readonly float Width;
    internal readonly float Push;
    internal readonly float Stagger;
    internal readonly float Duration;
    internal readonly bool Instant;
    internal readonly bool Bleeding;
    internal readonly Color Color;
    internal readonly WeaponArtForm Form;
    internal readonly WeaponArtEquipment Equipment;
    internal readonly WeaponArtRecovery Recovery;
    internal readonly WeaponArtStrikeCharge StrikeCharge;
    internal readonly WeaponArtUsageDuration UsageDuration;

    internal WeaponArtDefinition(string id, string icon, Skills.SkillType skill, WeaponMasteryKind mastery,
        int rank, float stamina, float cooldown, float damage, float range, float width, float push, float stagger,
        Color color, WeaponArtForm form, int pulses = 1, bool instant = false, bool bleeding = false,
        float duration = 0f, int style = -1, WeaponArtEquipment equipment = WeaponArtEquipment.MatchingSkill,
        WeaponArtRecovery recovery = WeaponArtRecovery.ModifiedCooldown,
        int strikeCostDivisor = 0,
        WeaponArtStrikeCharge strikeCharge = WeaponArtStrikeCharge.SplitAcrossPulses,
        WeaponArtUsageDuration usageDuration = WeaponArtUsageDuration.Fixed)
    {
        Equipment = equipment;
        Recovery = recovery;
        StrikeCharge = strikeCharge;
        UsageDuration = usageDuration;
        // For example spear_guard passes no divisor and has 6 pulses, so its divisor is 6.
        StrikeCostDivisor = strikeCostDivisor > 0 ? strikeCostDivisor : pulses;
        Style = style;
        Id = id;
        Icon = icon;
        Skill = skill;
        Mastery = mastery;
        Rank = rank;
        Stamina = stamina;
        Cooldown = cooldown;
        Damage = damage;
        Range = range;
        Width = width;
        Push = push;
        Stagger = stagger;
        Color = color;
        Form = form;
        Pulses = pulses;
        Instant = instant;
        Bleeding = bleeding;
        Duration = duration;
    }

    /// <summary>
    /// How many ranks above the art's own rank the player is, clamped to 0..5 after LegacyRank
    /// converts the given rank.
    /// </summary>
    internal int Excess(int rank)
    {
        return Mathf.Clamp(MasteryLadderRules.LegacyRank(rank, Rank) - Rank, 0, 5);
    }

    internal float Reach(int rank)
    {
        // Each excess rank adds 6% reach: a 3.5 m art at the 5-rank cap reaches 3.5 × 1.3 = 4.55
        // m.
        return Range * (1f + 0.06f * Excess(rank));
    }

    internal float StrikeCost()
    {
        return WeaponArtUseRules.StrikeCost(StrikeCharge, Stamina, StrikeCostDivisor);
    }

    internal float Power(int rank, float skill)
    {
        return WeaponArtPowerRules.Scale(Damage, Excess(rank), skill);
    }
}

internal static class WeaponArtCatalog
{
    /// <summary>
    /// Linear scan of All by exact id; ids not found here are looked up in the echo catalog.
    /// </summary>
    internal static WeaponArtDefinition Find(string id)
    {
        for (int i = 0; i < All.Length; i++)
            if (All[i].Id == id)
                return All[i];
        return EchoArtCatalog.Find(id);
    }

    /// <summary>
    /// Positional arguments run id, icon, skill, mastery, rank, stamina, cooldown, damage, range,
    /// width, push, stagger. Width means cone degrees for SweepForm (240) and line half-thickness
    /// in metres for GaleForm (1.2).
    /// </summary>
    internal static readonly WeaponArtDefinition[] All =
    {
        // A braced spear stance: blows from the front are softened while it lasts.
        new WeaponArtDefinition("spear_guard", "arma_spear_guard", Skills.SkillType.Spears, WeaponMasteryKind.Spears, 3, 20f, 16f, 0.35f, 3.5f, 110f, 30f, 1.2f,
            new Color(0.55f, 0.85f, 1f), new SpearGuardForm(), pulses: 6, instant: true, bleeding: false, duration: 3f),
        // A long line of force from the guard.
        new WeaponArtDefinition("spear_dragon", "arma_spear_dragon", Skills.SkillType.Spears, WeaponMasteryKind.Spears, 4, 30f, 18f, 1.8f, 3.5f, 0f, 30f, 3f,
            new Color(0.45f, 0.75f, 1f), new DragonForm()),
        // A knife parry that answers a melee blow with a counter.
        new WeaponArtDefinition("knife_counter", "arma_knife_parry", Skills.SkillType.Knives, WeaponMasteryKind.Knives, 3, 12f, 10f, 1.4f, 5f, 0f, 10f, 3f,
            new Color(0.7f, 0.45f, 1f), new KnifeCounterForm(),
            pulses: 1, instant: true, bleeding: true, duration: 1.2f),
        // The weapon drawn back shears everything ahead in one wide horizontal arc.
        new WeaponArtDefinition("polearm_sweep", "arma_atgeir_sweep", Skills.SkillType.Polearms, WeaponMasteryKind.Polearms, 1, 22f, 9f, 1f, 4.5f, 240f, 30f, 2f,
            new Color(1f, 0.95f, 0.55f), new SweepForm()),
        // A quick line of wind flung well ahead, striking everything along it.
        new WeaponArtDefinition("polearm_gale", "arma_atgeir_gale", Skills.SkillType.Polearms, WeaponMasteryKind.Polearms, 2, 26f, 12f, 1.2f, 12f, 1.2f, 20f, 1.5f,
            new Color(0.8f, 1f, 0.9f), new GaleForm()),
        // The polearm spun around the wielder in six pulses.
        new WeaponArtDefinition("polearm_windmill", "arma_atgeir_mill", Skills.SkillType.Polearms, WeaponMasteryKind.Polearms, 3, 24f, 18f, 0.3f, 3.2f, 0f, 35f, 1f,
            new Color(1f, 0.9f, 0.6f), new WindmillForm(),
            pulses: 6, instant: true, bleeding: false, duration: 0f),
        // A reaping strike delivered in four pulses.
        new WeaponArtDefinition("polearm_reap", "arma_atgeir_reap", Skills.SkillType.Polearms, WeaponMasteryKind.Polearms, 4, 32f, 18f, 0.6f, 3.2f, 0f, 20f, 1.5f,
            new Color(0.75f, 1f, 0.85f), new ReapForm(), pulses: 4),
    };
}

// Softens blows from the front on a spear holder while the guard stands.
internal sealed class SpearGuardEffect : StatusEffect
{
    public const string EffectName = "MT_ArmaGuardiaPuas";
    public static readonly int Hash = EffectName.GetStableHashCode();

    /// <summary>
    /// Only acts for the owning player holding a spear who can currently act; any other case leaves
    /// the hit unchanged.
    /// </summary>
    public override void OnDamaged(HitData hit, Character attacker)
    {
        Player holder = m_character as Player;
        if (holder == null || !holder.IsOwner() || holder.IsDead() || holder.IsTeleporting()
            || holder.IsStaggering() || holder.IsSwimming() || hit == null
            || holder.GetCurrentWeapon()?.m_shared?.m_skillType != Skills.SkillType.Spears)
            return;
        // Uses the attacker's position when known, and otherwise the reverse of the hit direction
        // to find where the blow came from.
        Vector3 toward = attacker != null ? attacker.transform.position - m_character.transform.position : -hit.m_dir;
        toward.y = 0f;
        // A dot product of at least 0.34 with the facing means the blow came from within about 70°
        // of straight ahead; an attacker on top of the holder (under 0.1 m flat) is ignored.
        if (toward.sqrMagnitude < 0.01f
            || Vector3.Dot(toward.normalized, m_character.transform.forward) < 0.34f)
            return;
        // Scales the incoming damage to 60%.
        hit.m_damage.Modify(0.6f);
    }
}

// Turns the first melee blow from an enemy in reach into a counter while a knife is
// held, then clears itself.
internal sealed class KnifeCounterEffect : StatusEffect
{
    public const string EffectName = "MT_ArmaContracorte";
    public static readonly int Hash = EffectName.GetStableHashCode();
    private bool _used;

    /// <summary>
    /// Ranged hits, tamed or dead attackers and non-enemies pass through unchanged, as does any hit
    /// while the holder lacks a knife.
    /// </summary>
    public override void OnDamaged(HitData hit, Character attacker)
    {
        if (!_used && hit != null && !hit.m_ranged && attacker != null && !attacker.IsDead()
            && m_character is Player holder && holder.IsOwner() && !holder.IsDead() && !holder.IsTeleporting() && !holder.IsStaggering() && !holder.IsSwimming()
            && holder.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Knives && !attacker.IsTamed() && BaseAI.IsEnemy(holder, attacker))
        {
            // 25 is the squared distance, so attackers farther than 5 m are not countered and the
            // effect stays armed.
            if ((attacker.transform.position - holder.transform.position).sqrMagnitude > 25f)
                return;
            // Marked used before anything else, so only one blow per effect is ever countered.
            _used = true;
            hit.m_damage.Modify(0f);
            hit.m_staggerMultiplier = 0f;
            hit.m_pushForce = 0f;
            // Moving the elapsed time to the lifetime runs out the effect's remaining time.
            m_time = m_ttl;
            // The damage is cancelled for any owner, but the counter strike is only started for
            // the local player.
            if (holder == Player.m_localPlayer)
                MTSwordPlugin.Current?.Session?.KnifeParry.Counter(attacker);
        }
    }
}

// The running state of an art being executed for a player.
internal sealed class WeaponArtExecution : IDisposable
{
    internal readonly SwordPlayerSession Session;
    internal readonly WeaponArtDefinition Def;
    internal Vector3 Position, Forward, Chest;
    internal float Range;
    internal HitData.DamageTypes Damage;
    internal float EffectDuration { get; private set; }
    internal List<Character> ReflectionTargets;
    internal readonly HashSet<int> Touched = new();
    internal IMovementToken Token;
    internal WeaponArtMovement Movement;

    internal Player Player
    {
        get { return Session.Player; }
    }

    /// <summary>
    /// False once disposed, when Valid fails, or when a movement token exists but is no longer
    /// active; Hit and HitWith do nothing while it is false.
    /// </summary>
    internal bool ValidNow
    {
        get
        {
            return !_disposed
                && Valid(Player, Def)
                && (Token == null || Token.IsActive);
        }
    }

    internal int Pulses;
    internal bool Silent;

    // How long the technique's current window stays open.
    internal float WindowDuration { get; private set; }
    private float _windowEnd;

    internal float WindowRemaining
    {
        get { return Mathf.Max(0f, _windowEnd - Time.time); }
    }

    // Opens (or reopens) the window for the given time.
    internal void Window(float duration)
    {
        WindowDuration = Mathf.Max(0f, duration);
        _windowEnd = Time.time + WindowDuration;
    }

    // Sets the window to run for the given time from the given start.
    internal void ExtendWindow(float duration, float start)
    {
        WindowDuration = duration;
        _windowEnd = start + duration;
    }

    internal WeaponArtExecution(SwordPlayerSession session, WeaponArtDefinition definition)
    {
        Session = session;
        Def = definition;
        Pulses = definition.Pulses;
        EffectDuration = definition.Duration;
    }

    /// <summary>
    /// Must run before the form's Execute, since the queries read Position, Forward, Chest, Range
    /// and Damage set here. The form's own Capture runs last so it sees all of them.
    /// </summary>
    internal void Capture()
    {
        Position = Player.transform.position;
        Forward = Flat(Player.transform.forward, Vector3.forward);
        // Chest is 1.1 m above the feet and is the origin for cones, lines and sight checks.
        Chest = Position + Vector3.up * 1.1f;
        // The talent scales how long the effect lasts.
        EffectDuration = Def.Duration
            * WeaponTalentProvider.Instance.For(Player, WeaponTalents.Index(Def.Skill)).Duration;
        int rank = Session.WeaponArts.RankFor(Def);
        Range = WeaponTalents.Reach(Player, Def.Skill, Def.Reach(rank));
        Damage = Player.GetCurrentWeapon().GetDamage();
        // Damage starts from the current weapon and is scaled by the art's power for the player's
        // rank and skill factor.
        Damage.Modify(Def.Power(rank, Player.GetSkillFactor(Def.Skill)));
        Def.Form.Capture(this);
    }

    internal static bool Valid(Player p, WeaponArtDefinition d)
    {
        // Only the local, owning player who is alive and not teleporting, staggering or swimming
        // may use an art.
        if (p == null || p != Player.m_localPlayer || !p.IsOwner() || p.IsDead() || p.IsTeleporting()
            || p.IsStaggering() || p.IsSwimming())
            return false;
        WeaponArtEquipment equipment = d.Equipment;
        // The equipment rule decides from two facts: whether any weapon is held, and whether it
        // matches the art's skill.
        return WeaponArtUseRules.Allows(equipment,
            p.GetCurrentWeapon()?.m_shared != null,
            p.GetCurrentWeapon()?.m_shared?.m_skillType == d.Skill);
    }

    internal static bool Hostile(Player p, Character c)
    {
        // Other players, tamed creatures, the dead and non-enemies are never targets.
        return c != null && c != p && !c.IsDead() && !c.IsPlayer() && !c.IsTamed() && BaseAI.IsEnemy(p, c);
    }

    internal void Hit(Character c, Vector3 point, Vector3 direction)
    {
        if (!ValidNow || !Hostile(Player, c))
            return;
        // The skill level sent with the hit is 8% of the total physical damage with a floor of 3:
        // 100 physical gives 8, 20 physical gives 3.
        float skillLevel = Mathf.Max(3f, Damage.GetTotalPhysicalDamage() * 0.08f);
        HitData hit = new()
        {
            m_damage = Damage.Clone(), m_point = point, m_dir = direction, m_skill = Def.Skill,
            m_pushForce = Def.Push, m_staggerMultiplier = Def.Stagger,
            m_statusEffectHash = Def.Bleeding ? PRIRONOR.Weapons.Techniques.AirSlash.RendingEffect.Hash : WeaponArtRuntime.HitMarker,
            m_skillLevel = skillLevel,
        };
        hit.SetAttacker(Player);
        // The form adjusts the hit before talents see it, and both run before the damage is dealt.
        Def.Form.AdjustHit(this, c, hit);
        WeaponTalents.Hit(Player, c, hit, Def.Form is EchoForm || Def.Form is KnifeReflectionForm);
        c.Damage(hit);
        // Bleeding is added directly only where this client owns the target and it survived the
        // hit.
        if (Def.Bleeding && c.IsOwner() && !c.IsDead())
        {
            var status = c.GetSEMan()?.AddStatusEffect(PRIRONOR.Weapons.Techniques.AirSlash.RendingEffect.Hash, true, 0, 0f, -1);
            status?.SetLevel(1, hit.m_skillLevel);
        }
    }

    // A hit with its own damage scale, optionally unblockable, with a chosen
    // status and added poison.
    internal void HitWith(Character c, Vector3 point, Vector3 direction,
        float damageScale = 1f, bool unblockable = false, int status = 0,
        float level = 0f, float poison = 0f)
    {
        if (!ValidNow || !Hostile(Player, c))
            return;
        // HitWith skips the form's AdjustHit; the scale is clamped at zero and poison is added
        // after scaling, so it is not scaled.
        HitData.DamageTypes dmg = Damage.Clone();
        dmg.Modify(Mathf.Max(0f, damageScale));
        if (poison > 0f)
            dmg.m_poison += poison;
        HitData hit = new()
        {
            m_damage = dmg, m_point = point, m_dir = direction, m_skill = Def.Skill,
            m_pushForce = Def.Push, m_staggerMultiplier = Def.Stagger,
            m_blockable = !unblockable,
            m_statusEffectHash = status != 0 ? status : WeaponArtRuntime.HitMarker,
            m_skillLevel = level,
        };
        hit.SetAttacker(Player);
        WeaponTalents.Hit(Player, c, hit, Def.Form is EchoForm || Def.Form is KnifeReflectionForm);
        c.Damage(hit);
    }

    internal void Cone(Vector3 origin, Vector3 direction, float range, float degrees)
    {
        List<Character> all = SwordQuery.All;
        // The test compares against the cosine of half the angle: 240° gives a half-angle of 120°
        // and a cosine of -0.5, so everything except the back 120° is hit.
        float cos = Mathf.Cos(degrees * 0.5f * Mathf.Deg2Rad);
        for (int i = 0; i < all.Count; i++)
        {
            Character c = all[i];
            if (!Hostile(Player, c))
                continue;
            Vector3 d = c.GetCenterPoint() - origin;
            Vector3 flat = new(d.x, 0f, d.z);
            float reach = range + c.GetRadius();
            // Targets more than 2.5 m above or below the origin are skipped, and those within 0.5
            // m flat skip the angle test so one standing on the wielder is still hit.
            if (flat.sqrMagnitude > reach * reach || Mathf.Abs(d.y) > 2.5f
                || (flat.sqrMagnitude > 0.25f && Vector3.Dot(flat.normalized, direction) < cos))
                continue;
            Hit(c, c.GetCenterPoint(), flat.sqrMagnitude > 0.01f ? flat.normalized : direction);
        }
    }

    // Every enemy within reach of the origin, in any direction.
    internal void Radius(Vector3 origin, float range)
    {
        List<Character> all = SwordQuery.All;
        for (int i = 0; i < all.Count; i++)
        {
            Character c = all[i];
            if (!Hostile(Player, c))
                continue;
            // Distance is measured from the target's feet, not its centre, with the same 2.5 m
            // height band as Cone.
            Vector3 d = c.transform.position - origin;
            Vector3 flat = new(d.x, 0f, d.z);
            float reach = range + c.GetRadius();
            if (flat.sqrMagnitude <= reach * reach && Mathf.Abs(d.y) <= 2.5f)
                Hit(c, c.GetCenterPoint(), flat.sqrMagnitude > 0.01f ? flat.normalized : Forward);
        }
    }

    // Everything within width of the segment from a to b; with once, each target
    // is struck only once across calls.
    internal void Line(Vector3 a, Vector3 b, float width, bool once = false)
    {
        Vector3 segment = b - a;
        // This is the squared length; dividing the dot product by it gives the target's position
        // along the segment as a fraction from 0 to 1.
        float length = Mathf.Max(segment.sqrMagnitude, 0.0001f);
        List<Character> all = SwordQuery.All;
        for (int i = 0; i < all.Count; i++)
        {
            Character c = all[i];
            if (!Hostile(Player, c) || (once && Touched.Contains(c.GetInstanceID())))
                continue;
            Vector3 center = c.GetCenterPoint();
            // Clamping t keeps the nearest point on the segment, so targets past either end are
            // measured from the endpoint.
            float t = Mathf.Clamp01(Vector3.Dot(center - a, segment) / length);
            Vector3 nearest = a + segment * t;
            float reach = width + c.GetRadius();
            if ((center - nearest).sqrMagnitude > reach * reach)
                continue;
            // Touched persists across calls until Dispose, so repeated lines in one execution
            // strike each target once.
            if (once)
                Touched.Add(c.GetInstanceID());
            Hit(c, nearest, segment.normalized);
        }
    }

    // The nearest enemy within both the range and a forward cone, for a thrust.
    internal Character Target(Vector3 direction)
    {
        Character best = null;
        // The limit shrinks to each accepted target's squared distance, so later candidates must
        // be closer and the nearest one wins.
        float bestDistance = Range * Range;
        List<Character> all = SwordQuery.All;
        for (int i = 0; i < all.Count; i++)
        {
            Character c = all[i];
            if (!Hostile(Player, c))
                continue;
            Vector3 d = c.transform.position - Position;
            // 0.61086524 rad is 35°, so only targets within 35° of the direction qualify; a target
            // straight above flattens to the direction itself and passes.
            if (d.sqrMagnitude > bestDistance || Vector3.Dot(Flat(d, direction), direction) < Mathf.Cos(0.61086524f))
                continue;
            // Targets with an obstacle between the chest and their centre are skipped.
            if (Physics.Linecast(Chest, c.GetCenterPoint(), Obstacles, QueryTriggerInteraction.Ignore))
                continue;
            bestDistance = d.sqrMagnitude;
            best = c;
        }
        return best;
    }

    internal static readonly int Obstacles = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

    /// <summary>
    /// One shared wait object reused by every coroutine that yields it.
    /// </summary>
    internal static readonly WaitForSeconds SwingDelay = new(0.14f);

    internal static Vector3 Flat(Vector3 v, Vector3 fallback)
    {
        v.y = 0f;
        // Vectors shorter than 0.1 m horizontally return the fallback instead of an unstable
        // direction.
        return v.sqrMagnitude > 0.01f ? v.normalized : fallback;
    }

    internal static Vector3 Ground(Vector3 position)
    {
        // Casts down from 6 m above over 20 m, finding ground from 6 m above to 14 m below; with
        // no hit the input position is returned.
        return Physics.Raycast(position + Vector3.up * 6f, Vector3.down, out RaycastHit hit, 20f, Obstacles)
            ? hit.point : position;
    }

    internal Vector3 End(Vector3 from, Vector3 dir, float range)
    {
        // Stops at the first obstacle, so beams and lines do not pass through walls.
        return Physics.Raycast(from, dir, out RaycastHit hit, range, Obstacles, QueryTriggerInteraction.Ignore) ? hit.point : from + dir * range;
    }
    private bool _disposed;

    /// <summary>
    /// Repeated calls do nothing; after the first, ValidNow is false and hits stop.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        Token?.Dispose();
        Token = null;
        Touched.Clear();
    }
}

internal abstract class WeaponArtForm
{
    // The whole windup-and-strike for this delivery.
    internal abstract IEnumerator Execute(WeaponArtExecution e);

    // Whether this particular use may begin.
    internal virtual bool CanStart(Player player) { return true; }

    /// <summary>
    /// Defaults to false for forms that do not move the player.
    /// </summary>
    internal virtual bool Moves { get { return false; } }

    // Snapshot anything the form needs when the technique fires.
    internal virtual void Capture(WeaponArtExecution execution)
    {
    }

    // How many strikes the technique throws once it commits.
    internal virtual int StrikePulses(WeaponArtDefinition d, int rank)
    {
        // Forms that strike more than once override this.
        return 1;
    }

    // Called as each strike fires.
    internal virtual void BeforeStrike(WeaponArtExecution e)
    {
    }

    /// <summary>
    /// Called by Hit before talents and damage, so a form may change the hit per target.
    /// </summary>
    internal virtual void AdjustHit(WeaponArtExecution e, Character target, HitData hit)
    {
    }
}

internal sealed class SweepForm : WeaponArtForm
{
    /// <summary>
    /// Draws the fan and wave, then strikes every enemy in a cone whose angle in degrees is the
    /// art's Width, all on the first step of the coroutine.
    /// </summary>
    internal override IEnumerator Execute(WeaponArtExecution e)
    {
        WeaponArtVfx.Fan(e.Chest, e.Forward, e.Range, 6, e.Def.Color, 1.3f);
        WeaponArtVfx.Wave(e.Chest + e.Forward, e.Forward, e.Def.Color, 2f);
        e.Cone(e.Chest, e.Forward, e.Range, e.Def.Width);
        yield break;
    }
}

internal sealed class GaleForm : WeaponArtForm
{
    /// <summary>
    /// The line ends at the first obstacle or at full range, and enemies within Width plus their
    /// radius of it are struck once on this call.
    /// </summary>
    internal override IEnumerator Execute(WeaponArtExecution e)
    {
        Vector3 end = e.End(e.Chest, e.Forward, e.Range);
        WeaponArtVfx.Beam(e.Chest, end, e.Def.Color);
        WeaponArtVfx.Fan(e.Chest, e.Forward, 4f, 3, e.Def.Color, 1f);
        e.Line(e.Chest, end, e.Def.Width);
        yield break;
    }
}
