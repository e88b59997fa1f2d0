/*
 * Holds the shared presentation helpers and the IOrstedPower techniques that the brain scores and
 * runs. Each power scores a CombatSituation, and its Execute may hand the visual or the whole
 * attack to OrstedPowersApi's Techniques or Spells service. Otherwise Execute draws a warning with
 * PowerVfx and calls brain.Schedule with a delay, a variant, two points and the target. The
 * scheduled entry comes back through Resolve, where PowerStrikes applies damage in spheres around
 * the stored points. QuickStep and SharedSpell schedule nothing and leave Resolve empty.
 */
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.SevenPowers.Public;
using PRIRONOR.SevenPowers.Vfx;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Orsted.Powers;

/// <summary>
/// Presentation helpers shared by the powers: a recitation with animation and effect, and a healed
/// notice.
/// </summary>
internal static class OrstedPowerPresentation
{
    internal static void Recite(Character actor, string spell, float seconds)
    {
        // When a spell service is set and accepts the spell, it handles the whole recitation and
        // the fallback below is skipped. A null spell always takes the fallback.
        if (spell != null && PRIRONOR.SevenPowers.Public.OrstedPowersApi.Spells != null &&
            PRIRONOR.SevenPowers.Public.OrstedPowersApi.Spells.Recite(spell, actor, seconds))
        {
            return;
        }

        // The fallback borrows the attack animation of the StaffFireball item. Any missing link in
        // the chain leaves anim null, and the trigger fires only when the actor's animator has a
        // trigger parameter of that name.
        ItemDrop fireball = ObjectDB.instance?.GetItemPrefab("StaffFireball")?.GetComponent<ItemDrop>();
        string anim = fireball?.m_itemData?.m_shared?.m_attack?.m_attackAnimation;
        ZSyncAnimation zanim = actor.GetZAnim();
        if (!string.IsNullOrEmpty(anim) && zanim != null && zanim.HasParameter(anim, AnimatorControllerParameterType.Trigger))
        {
            zanim.SetTrigger(anim);
        }

        // The effect is drawn even when no animation played, from the actor's position to a point
        // 0.6 m ahead and 1.6 m up, for the given seconds.
        PowerVfx.Recite(
            actor.transform.position,
            actor.transform.position + actor.transform.forward * 0.6f + Vector3.up * 1.6f,
            seconds);
    }

    internal static void Healed(Character actor)
    {
        // A Healed fact is published only when the foundation plugin provides its NPC fact
        // service; otherwise nothing happens.
        if (PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetNpcFacts(out PRIRONOR.Foundation.Public.Npc.INpcFactService facts))
        {
            facts.Publish(actor, PRIRONOR.Foundation.Public.Npc.NpcFactKind.Healed);
        }
    }
}

// -------------------------------------------------------------------------
// Dragon Strike: a delayed ground circle that erupts under the target.
// -------------------------------------------------------------------------

public sealed class DragonStrike : IOrstedPower
{
    /// <summary>
    /// Radius of both the warning circle and the damage sphere.
    /// </summary>
    private const float Radius = 4f;
    public string Name => Localization.Tr.Get("tech_strike");
    public float Cooldown => 4f;
    public float Recitation => 0f;

    public float Score(CombatSituation s) => OrstedCombatRules.DragonStrikeScore(s.Distance);

    public void Execute(OrstedBrain brain, CombatSituation s)
    {
        // The circle goes where the target stands now, snapped to ground height, so the target can
        // leave it before it erupts.
        Vector3 c = PowerStrikes.Ground(s.Target.transform.position);
        // Phase 3 shortens the warning from 1.1 s to 0.8 s.
        float warn = s.Phase == 3 ? 0.8f : 1.1f;
        // When a technique service draws a dome around the caster, it replaces the circle. The
        // strike is scheduled either way.
        if (OrstedPowersApi.Techniques == null || !OrstedPowersApi.Techniques.Area(brain.Character, brain.transform.position + Vector3.up, 1.4f, OrstedAreaShape.Dome))
        {
            PowerVfx.Circle(c, Radius, warn);
        }
        // The centre is stored as strike.A, and Resolve strikes there after the delay.
        brain.Schedule(warn, this, 0, c, Vector3.zero, s.Target);
    }

    public void Resolve(OrstedBrain brain, ref PendingStrike strike)
    {
        PowerStrikes.Swing(brain.Character, strike.Target);
        // Deals 70 blunt and 50 slash, both scaled by the brain's damage multiplier, with push 120
        // and stagger 2.
        PowerStrikes.Area(brain, strike.A, Radius, 70f, 50f, 0f, 120f, 2f);
        if (OrstedPowersApi.Techniques == null || !OrstedPowersApi.Techniques.Area(brain.Character, strike.A + Vector3.up * 0.5f, Radius, OrstedAreaShape.Storm))
        {
            PowerVfx.Wave(strike.A + Vector3.up * 0.5f, Radius, true);
        }
    }
}

// -------------------------------------------------------------------------
// Flying Slash: a telegraphed line that cuts along its length a beat later.
// -------------------------------------------------------------------------

public sealed class FlyingSlash : IOrstedPower
{
    private const float Length = 16f;
    private const float Width = 2.4f;
    private const float Warning = 0.9f;
    public string Name => Localization.Tr.Get("tech_slash");
    public float Cooldown => 5f;
    public float Recitation => 0f;

    public float Score(CombatSituation s) => OrstedCombatRules.FlyingSlashScore(s.Distance, s.Aggression);

    public void Execute(OrstedBrain brain, CombatSituation s)
    {
        // When the technique service performs the slash itself, only the swing plays and nothing
        // is scheduled.
        if (OrstedPowersApi.Techniques != null && OrstedPowersApi.Techniques.Slash(brain.Character, s.Target, brain.DamageMultiplier))
        {
            PowerStrikes.Swing(brain.Character, s.Target);
            return;
        }
        // The direction is flattened to the horizontal plane. A target straight above or below
        // gives a zero direction, so both ends of the line coincide.
        Vector3 dir = Vector3.Scale(s.Target.transform.position - brain.transform.position, new Vector3(1f, 0f, 1f)).normalized;
        Vector3 a = PowerStrikes.Ground(brain.transform.position);
        Vector3 b = PowerStrikes.Ground(a + dir * Length);
        PowerVfx.Line(a, b, Width, Warning);
        // The caster turns along the line before the delay starts.
        brain.Face(dir);
        brain.Schedule(Warning, this, 0, a, b, s.Target);
    }

    public void Resolve(OrstedBrain brain, ref PendingStrike strike)
    {
        PowerStrikes.Swing(brain.Character, strike.Target);
        // Six spheres of radius 1.44 m placed every 16/6 ≈ 2.67 m overlap a little, covering the
        // line from a point past the start to its end. The spheres share one seen set, so a
        // target inside two spheres is hit once.
        for (int k = 1; k <= 6; k++)
        {
            PowerStrikes.Area(brain, Vector3.Lerp(strike.A, strike.B, k / 6f) + Vector3.up,
                1.44f, 0f, 75f, 0f, 60f, 1.5f, k > 1);
        }
        PowerVfx.Bullet(strike.A + Vector3.up, strike.B + Vector3.up, 45f);
    }
}

// -------------------------------------------------------------------------
// Stone Bullet: a fast projectile that strikes a small area where the target stood; the shared
// NPC spell is used instead when it can be cast.
// -------------------------------------------------------------------------

public sealed class StoneBullet : IOrstedPower
{
    /// <summary>
    /// Speed in m/s of the drawn bullet; the same value sets the hit delay.
    /// </summary>
    private const float Speed = 40f;
    public string Name => "Stone Bullet";
    public float Cooldown => 3f;
    public float Recitation => 0.8f;

    public float Score(CombatSituation s) => OrstedCombatRules.StoneBulletScore(s.Distance, s.TargetRanged);

    public void Execute(OrstedBrain brain, CombatSituation s)
    {
        Character origin = brain.Character;
        // The NPC spell path needs a Humanoid caster and a successful cast, and in that case
        // nothing is scheduled.
        if (origin is Humanoid npc && NpcSpellExecution.Cast(npc, s.Target, "bala_piedra", brain.DamageMultiplier))
        {
            return;
        }
        // Starts 1 m in front of the caster's centre. Example: with the target 20 m away, the hit
        // resolves 20 / 40 = 0.5 s later at the point where the target's centre was at cast time.
        Vector3 a = origin.GetCenterPoint() + origin.transform.forward;
        Vector3 b = s.Target.GetCenterPoint();
        PowerVfx.Bullet(a, b, Speed);
        brain.Schedule(Vector3.Distance(a, b) / Speed, this, 0, b, Vector3.zero, s.Target);
    }

    public void Resolve(OrstedBrain brain, ref PendingStrike strike)
    {
        // 55 blunt within 1.2 m, push 50, stagger 1. Unlike the sword techniques, no swing is
        // played.
        PowerStrikes.Area(brain, strike.A, 1.2f, 55f, 0f, 0f, 50f, 1f);
    }
}

// -------------------------------------------------------------------------
// A spell cast by id through the shared spell service, when it is available.
// -------------------------------------------------------------------------

public sealed class SharedSpell : IOrstedPower
{
    public string Id { get; }

    public SharedSpell(string id)
    {
        Id = id;
    }

    public string Name => Id;
    public float Cooldown => 2f;
    public float Recitation => 0.8f;

    public float Score(CombatSituation s)
    {
        // Scores 3 from just over 6 m up to 30 m while a spell service is set, and 0 otherwise.
        return OrstedPowersApi.Spells != null && s.Distance > 6f && s.Distance <= 30f ? 3f : 0f;
    }

    public void Execute(OrstedBrain brain, CombatSituation s)
    {
        // The cast is left entirely to the spell service and nothing is scheduled, so Resolve has
        // no work.
        OrstedPowersApi.Spells?.Cast(Id, brain.Character, s.Target, brain.DamageMultiplier);
    }

    public void Resolve(OrstedBrain brain, ref PendingStrike strike)
    {
    }
}

// -------------------------------------------------------------------------
// Quick Step: a quick close to within 2.5 m of the target.
// -------------------------------------------------------------------------

public sealed class QuickStep : IOrstedPower
{
    public string Name => "Quick Step";
    public float Cooldown => 6f;
    public float Recitation => 0f;

    public float Score(CombatSituation s) => OrstedCombatRules.QuickStepScore(s.Distance, s.TargetRanged);

    public void Execute(OrstedBrain brain, CombatSituation s)
    {
        Vector3 dir = Vector3.Scale(s.Target.transform.position - brain.transform.position, new Vector3(1f, 0f, 1f));
        // Example: a target 10 m away horizontally gives a step to a point 7.5 m toward it. Under
        // 2.5 m the factor is negative and the step backs off to 2.5 m, and at 0 m the direction
        // is zero, so the step targets the current position.
        brain.StepTo(brain.transform.position + dir.normalized * (dir.magnitude - 2.5f));
    }

    public void Resolve(OrstedBrain brain, ref PendingStrike strike)
    {
    }
}

// -------------------------------------------------------------------------
// Counterattack: a quick telegraphed strike around the target.
// -------------------------------------------------------------------------

public sealed class Counterattack : IOrstedPower
{
    private const float Radius = 2.2f;
    private const float Warning = 0.45f;
    public string Name => "Counterattack";
    public float Cooldown => 3f;
    public float Recitation => 0f;

    /// <summary>
    /// Returns 0 for every situation.
    /// </summary>
    public float Score(CombatSituation s) => 0f;

    public void Execute(OrstedBrain brain, CombatSituation s)
    {
        Vector3 c = PowerStrikes.Ground(s.Target.transform.position);
        // The circle is drawn only when no technique service exists; with one, the Dance area in
        // Resolve shows the strike.
        if (OrstedPowersApi.Techniques == null)
        {
            PowerVfx.Circle(c, Radius, Warning);
        }
        brain.Schedule(Warning, this, 0, c, Vector3.zero, s.Target);
    }

    public void Resolve(OrstedBrain brain, ref PendingStrike strike)
    {
        PowerStrikes.Swing(brain.Character, strike.Target);
        // 40 blunt and 40 slash, push 80, stagger 3.
        PowerStrikes.Area(brain, strike.A, Radius, 40f, 40f, 0f, 80f, 3f);
        OrstedPowersApi.Techniques?.Area(brain.Character, strike.A + Vector3.up * 0.4f, Radius, OrstedAreaShape.Dance);
    }
}

// -------------------------------------------------------------------------
// Dragon God Sword: a fan of three delayed slashes.
// -------------------------------------------------------------------------

public sealed class DragonGodSword : IOrstedPower
{
    private const float Length = 12f;
    public string Name => Localization.Tr.Get("tech_sword");
    /// <summary>
    /// The cooldown reuses the 12 m length constant, so it is 12 s.
    /// </summary>
    public float Cooldown => Length;
    public float Recitation => 1f;

    public float Score(CombatSituation s) => OrstedCombatRules.DragonGodSwordScore(s.Phase, s.Distance);

    public void Execute(OrstedBrain brain, CombatSituation s)
    {
        Vector3 dir = Vector3.Scale(s.Target.transform.position - brain.transform.position, new Vector3(1f, 0f, 1f)).normalized;
        Vector3 a = PowerStrikes.Ground(brain.transform.position);
        for (int i = -1; i <= 1; i++)
        {
            // Three lines at -30, 0 and +30 degrees around the flattened target direction, all
            // starting from the caster's ground point.
            Vector3 d = Quaternion.Euler(0f, i * 30f, 0f) * dir;
            Vector3 b = PowerStrikes.Ground(a + d * Length);
            // Delays are 0.9, 1.25 and 1.6 s, so the slashes land one after another, and the
            // variant passed to Schedule is 0, 1 or 2.
            float warn = 0.9f + (i + 1) * 0.35f;
            if (OrstedPowersApi.Techniques == null)
            {
                PowerVfx.Line(a, b, 2f, warn);
            }
            brain.Schedule(warn, this, i + 1, a, b, s.Target);
        }
    }

    public void Resolve(OrstedBrain brain, ref PendingStrike strike)
    {
        PowerStrikes.Swing(brain.Character, strike.Target);
        if (OrstedPowersApi.Techniques != null)
        {
            // When the technique service performs a crescent along the line, no damage spheres are
            // applied here.
            if (OrstedPowersApi.Techniques.Crescent(brain.Character, (strike.B - strike.A).normalized, brain.DamageMultiplier))
            {
                return;
            }
        }
        // Five spheres of radius 1.3 m are placed at every fifth of the 12 m line, 2.4 m apart,
        // and joined so each target is hit at most once per slash. Each of the three slashes
        // clears the set again, so a target can be hit by each of them. Each hit deals 90 slash
        // with push 70 and stagger 2.
        for (int k = 1; k <= 5; k++)
        {
            PowerStrikes.Area(brain, Vector3.Lerp(strike.A, strike.B, k / 5f) + Vector3.up,
                1.3f, 0f, 90f, 0f, 70f, 2f, k > 1);
        }
        PowerVfx.Bullet(strike.A + Vector3.up, strike.B + Vector3.up, 50f);
    }
}
