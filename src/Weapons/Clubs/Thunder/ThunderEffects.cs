/*
 * Implements the club thunder effects on top of ThunderEffect and ThunderCast. CageEffect,
 * ClapEffect, SparkEffect and FaradayEffect pick targets through Cast.Collect in Begin. They keep
 * acting through Tick until Tick returns false. The inherited Hits list is reused as scratch by
 * each query, so its contents only hold until the next Collect. ClubThunderRules holds the tuning
 * constants, the prepared-attack profile table and the geometry helpers for pole parity and
 * point-to-segment distance. RodGate is a one-shot, time-bounded detonation latch. RodChargeVisual
 * draws arcs and a flickering light at the mace while "club_earthrod" is prepared, and tears them
 * down otherwise.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.WeaponArts;

namespace PRIRONOR.Weapons.Clubs.Thunder;

internal sealed class CageEffect : ThunderEffect
{
    /// <summary>
    /// Time.time before which the cage skips its per-tick work.
    /// </summary>
    private float _next;
    /// <summary>
    /// Pole list filled once in Begin and read by every tick; its index decides each pole's
    /// polarity.
    /// </summary>
    private readonly List<Character> _poles =
        new(ClubThunderRules.PoleTargets);

    internal CageEffect(ThunderCast c) : base(c) { }

    internal override void Begin()
    {
        // Gathers up to PoleTargets characters around the actor within Cast.Range to act as poles.
        Cast.Collect(_poles, Cast.Actor.GetCenterPoint(), Cast.Range, 0f,
            ClubThunderRules.PoleTargets, null, 4f, true);
        for (int index = 0; index < _poles.Count; index++)
        {
            Character pole = _poles[index];
            Cast.Hit(pole, ClubThunderRules.CagePoleScale,
                ClubThunderRules.CagePolePush, false,
                ClubThunderRules.DefaultPhysical, true, 0);
            Cast.Visual(ThunderLook.Arc, Cast.Mace.Point,
                pole.GetCenterPoint(), .1f, .25f, null, null);
            // Even indices show positive and odd indices negative, matching the parity test in
            // Opposite.
            Cast.Visual(
                index % 2 == 0 ? ThunderLook.Positive : ThunderLook.Negative,
                pole.GetCenterPoint(), Vector3.zero, .07f, Cast.Duration,
                pole, null);
            // Links are drawn only between opposite-parity poles, so four poles give the links
            // 0-1, 1-2, 0-3 and 2-3.
            for (int other = 0; other < index; other++)
            {
                if (ClubThunderRules.Opposite(index, other))
                    Cast.Visual(ThunderLook.Link, pole.GetCenterPoint(),
                        _poles[other].GetCenterPoint(), .065f, Cast.Duration,
                        pole, _poles[other]);
            }
        }
    }

    /// <summary>
    /// A pole counts while its object still exists and the character is alive.
    /// </summary>
    private bool Live(int index) =>
        _poles[index] != null && !_poles[index].IsDead();

    internal override bool Tick()
    {
        if (Age >= Cast.Duration)
            return false;
        // Work is throttled to once per CageTick (0.4 s) until the duration runs out.
        if (Time.time < _next)
            return true;
        _next = Time.time + ClubThunderRules.CageTick;

        // NeutralDistance of 2 m compared squared, so the threshold is 4.
        const float neutralSquared = ClubThunderRules.NeutralDistance *
            ClubThunderRules.NeutralDistance;
        // The first live opposite pair found within 2 m of each other discharges the cage.
        for (int first = 0; first < _poles.Count; first++)
        {
            for (int second = first + 1; second < _poles.Count; second++)
            {
                if (!Live(first) || !Live(second) ||
                    !ClubThunderRules.Opposite(first, second))
                    continue;
                if ((_poles[first].transform.position -
                        _poles[second].transform.position).sqrMagnitude >
                    neutralSquared)
                    continue;

                // The discharge hits and bursts every live pole, then ends the effect.
                for (int index = 0; index < _poles.Count; index++)
                {
                    if (!Live(index))
                        continue;
                    Cast.Hit(_poles[index], ClubThunderRules.CageNeutralScale,
                        ClubThunderRules.CageNeutralPush, true,
                        ClubThunderRules.DefaultPhysical, true, 0);
                    Cast.Visual(ThunderLook.Burst,
                        _poles[index].GetCenterPoint(), Vector3.zero, .16f,
                        .3f, null, null);
                }
                return false;
            }
        }

        // The centroid of the live poles anchors the search for characters crossing links.
        Vector3 center = Vector3.zero;
        int live = 0;
        for (int index = 0; index < _poles.Count; index++)
        {
            if (!Live(index))
                continue;
            center += _poles[index].GetCenterPoint();
            live++;
        }
        // With fewer than two live poles no link can exist, so the cage ends.
        if (live < 2)
            return false;
        center /= live;

        float spread = 0f;
        for (int index = 0; index < _poles.Count; index++)
        {
            if (Live(index))
                spread = Mathf.Max(spread,
                    Vector3.Distance(center, _poles[index].GetCenterPoint()));
        }

        // Search radius is the farthest pole's distance plus link width plus 2 m; a spread of 3
        // gives 5.7.
        float reach = spread + ClubThunderRules.LinkWidth + 2f;
        Cast.Collect(Hits, center, reach, -1f, ClubThunderRules.TargetBudget,
            null, reach, false);
        for (int index = 0; index < Hits.Count; index++)
        {
            Vector3 hitCenter = Hits[index].GetCenterPoint();
            bool linked = false;
            // A character is linked once it touches any unobstructed opposite-pole segment; the
            // outer loop stops at the first match.
            for (int first = 0; first < _poles.Count && !linked; first++)
            {
                for (int second = first + 1; second < _poles.Count; second++)
                {
                    if (!Live(first) || !Live(second) ||
                        !ClubThunderRules.Opposite(first, second))
                        continue;
                    Vector3 start = _poles[first].GetCenterPoint();
                    Vector3 end = _poles[second].GetCenterPoint();
                    // A segment blocked by obstacle geometry does not shock anything along it.
                    if (Physics.Linecast(start, end,
                            WeaponArtExecution.Obstacles,
                            QueryTriggerInteraction.Ignore))
                        continue;
                    // Link width widened by the target's radius; a radius of 0.5 gives 1.2, tested
                    // against a squared distance of at most 1.44.
                    float radius = ClubThunderRules.LinkWidth +
                        Hits[index].GetRadius();
                    if (ClubThunderRules.SegmentDistanceSquared(
                            hitCenter.x,
                            hitCenter.y,
                            hitCenter.z,
                            start.x,
                            start.y,
                            start.z,
                            end.x,
                            end.y,
                            end.z) <= radius * radius)
                    {
                        linked = true;
                        break;
                    }
                }
            }
            if (linked)
                Cast.Hit(Hits[index], ClubThunderRules.CageLinkScale, 0f,
                    false, ClubThunderRules.DefaultPhysical, false, 0);
        }
        return true;
    }
}

internal sealed class ClapEffect : ThunderEffect
{
    private readonly List<Character> _marked =
        new(ClubThunderRules.TargetBudget);

    internal ClapEffect(ThunderCast c) : base(c) { }

    internal override void Begin()
    {
        // Marks targets in range once; the hit passes ThunderMagnetized.Hash where other hits pass
        // 0.
        Cast.Collect(_marked, Cast.Actor.GetCenterPoint(), Cast.Range, -1f,
            ClubThunderRules.TargetBudget, null, 4f, true);
        Cast.Visual(ThunderLook.Sonic, Cast.Origin, Vector3.zero, Cast.Range,
            .3f, null, null);
        for (int index = 0; index < _marked.Count; index++)
        {
            Cast.Hit(_marked[index], ClubThunderRules.ClapScale,
                ClubThunderRules.ClapPush, false,
                ClubThunderRules.ClapPhysical, true, ThunderMagnetized.Hash);
            Cast.Visual(ThunderLook.Negative, _marked[index].GetCenterPoint(),
                Vector3.zero, .07f, .6f, _marked[index], null);
        }
    }

    internal override bool Tick()
    {
        // Waits MagnetDelay (0.5 s) after the cast before the single follow-up strike.
        if (Age < ClubThunderRules.MagnetDelay)
            return true;
        for (int index = 0; index < _marked.Count; index++)
        {
            // Marked characters that Cast.Hostile no longer accepts are skipped.
            if (!Cast.Hostile(_marked[index]))
                continue;
            Vector3 center = _marked[index].GetCenterPoint();
            Cast.Hit(_marked[index], ClubThunderRules.MagnetStrikeScale, 0f,
                false, ClubThunderRules.DefaultPhysical, true, 0);
            // Each strike is drawn as a bolt falling from 7 m above the target.
            Cast.Visual(ThunderLook.Bolt, center + Vector3.up * 7f, center,
                .12f, .25f, null, null);
        }
        // One strike pass only; returning false ends the effect.
        return false;
    }
}

internal sealed class SparkEffect : ThunderEffect
{
    private float _next;
    /// <summary>
    /// Holds characters already struck; Begin uses it to keep chains from revisiting anyone, and
    /// Tick reuses it as a per-tick exclusion list.
    /// </summary>
    private readonly List<Character> _visited =
        new(ClubThunderRules.TargetBudget);
    /// <summary>
    /// Ground points left by failed first jumps; Tick damages around them.
    /// </summary>
    private readonly List<Vector3> _residual =
        new(ClubThunderRules.Branches);

    internal SparkEffect(ThunderCast c) : base(c) { }

    internal override void Begin()
    {
        // Picks a single primary target inside the SparkCone within range.
        Cast.Collect(Hits, Cast.Actor.GetCenterPoint(), Cast.Range,
            ClubThunderRules.SparkCone, 1, null, 4f, true);
        // With no primary, nothing is struck and _residual stays empty, so the first Tick ends the
        // effect.
        if (Hits.Count == 0)
            return;

        Character primary = Hits[0];
        Vector3 primaryCenter = primary.GetCenterPoint();
        _visited.Add(primary);
        Cast.Visual(ThunderLook.Arc, Cast.Mace.Point, primaryCenter, .16f,
            .25f, null, null);
        Cast.Hit(primary, ClubThunderRules.SparkPrimaryScale,
            ClubThunderRules.SparkPrimaryPush, false,
            ClubThunderRules.SparkPrimaryPhysical, true, 0);
        Cast.Visual(ThunderLook.Bolt, primaryCenter + Vector3.up * 7f,
            primaryCenter, .19f, .3f, null, null);

        // Three branches each try up to two jumps: first within 8 m of the primary, then within 6
        // m of the last target, never reusing a visited character.
        for (int branch = 0; branch < ClubThunderRules.Branches; branch++)
        {
            Vector3 from = primaryCenter;
            for (int jump = 0; jump < 2; jump++)
            {
                Cast.Collect(Hits, from,
                    jump == 0
                        ? ClubThunderRules.SparkJumpRadius
                        : ClubThunderRules.SparkBounceRadius,
                    -1f, 1, _visited, 4f, true);
                if (Hits.Count == 0)
                {
                    // A failed second jump just ends the branch; only a failed first jump leaves
                    // residual charge.
                    if (jump != 0)
                        break;

                    // Residual point lies on the ground 2 m from the primary, rotated 120° per
                    // branch, so branch 1 sits at 120° and branch 2 at 240°.
                    Vector3 ground = WeaponArtExecution.Ground(primaryCenter +
                        Quaternion.Euler(0f, branch * 120f, 0f) *
                        Vector3.forward * 2f);
                    _residual.Add(ground);
                    Cast.Visual(ThunderLook.Arc, from, ground, .1f, .4f,
                        null, null);
                    Cast.Visual(ThunderLook.Residual, ground,
                        ground + Vector3.up * .25f, .06f, Cast.Duration,
                        null, null);
                    break;
                }

                Character target = Hits[0];
                _visited.Add(target);
                Vector3 to = target.GetCenterPoint();
                Cast.Visual(ThunderLook.Arc, from, to, .12f, .3f, null, null);
                Cast.Hit(target,
                    jump == 0
                        ? ClubThunderRules.SparkJumpScale
                        : ClubThunderRules.SparkBounceScale,
                    0f, false, ClubThunderRules.DefaultPhysical, true, 0);
                // The next jump starts from the target just struck.
                from = to;
            }
        }
    }

    internal override bool Tick()
    {
        // Ends at the duration, or at once if no residual points exist.
        if (Age >= Cast.Duration || _residual.Count == 0)
            return false;
        if (Time.time < _next)
            return true;
        _next = Time.time + ClubThunderRules.SparkResidualTick;

        // Cleared each tick so a character under several overlapping residual points is hit once
        // per tick, with TargetBudget (64) as the cap.
        _visited.Clear();
        for (int index = 0;
            index < _residual.Count &&
            _visited.Count < ClubThunderRules.TargetBudget;
            index++)
        {
            // Each query asks only for the budget left after earlier points.
            Cast.Collect(Hits, _residual[index],
                ClubThunderRules.SparkResidualRadius, -1f,
                ClubThunderRules.TargetBudget - _visited.Count, _visited, 4f,
                true);
            for (int hit = 0; hit < Hits.Count; hit++)
            {
                _visited.Add(Hits[hit]);
                Cast.Hit(Hits[hit], ClubThunderRules.SparkResidualScale, 0f,
                    false, ClubThunderRules.DefaultPhysical, false, 0);
            }
        }
        return true;
    }
}

/// <summary>
/// Read-only tuning record for a prepared thunder attack, matching constructor order (id, kind,
/// rank, cost, cooldown, duration, damage, range).
/// </summary>
internal sealed class ThunderProfile
{
    internal readonly string Id;
    internal readonly ThunderKind Kind;
    internal readonly int Rank;
    internal readonly float Cost;
    internal readonly float Cooldown;
    internal readonly float Duration;
    internal readonly float Damage;
    internal readonly float Range;

    internal ThunderProfile(
        string id,
        ThunderKind kind,
        int rank,
        float cost,
        float cooldown,
        float duration,
        float damage,
        float range)
    {
        Id = id;
        Kind = kind;
        Rank = rank;
        Cost = cost;
        Cooldown = cooldown;
        Duration = duration;
        Damage = damage;
        Range = range;
    }
}

internal static class ClubThunderRules
{
    internal const float RodSeconds = 4f;
    internal const float CageSeconds = 6f;
    internal const float MagnetDelay = 0.5f;
    internal const float StunSeconds = 1.5f;
    internal const float NeutralDistance = 2f;
    internal const float LinkWidth = 0.7f;
    internal const float CageTick = 0.4f;
    internal const float RodTick = 0.5f;
    internal const int PoleTargets = 4;
    internal const int Branches = 3;
    internal const int Fissures = 3;
    internal const int TargetBudget = 64;
    internal const float FaradayStrikeScale =
        0.65f;
    internal const float DefaultPhysical = 0.15f;
    internal const float HitStagger = 2f;
    internal const float RodOpeningRadius = 3f;
    internal const float RodOpeningCone = 0.5f;
    internal const float RodOpeningScale = 0.5f;
    internal const float RodOpeningPush = 25f;
    internal const float RodOpeningPhysical =
        0.5f;
    internal const float RodPulseScale = 0.08f;
    internal const float RodDetonationScale =
        1.1f;
    internal const float RodDetonationPush =
        45f;
    internal const float RodChainRadius = 7f;
    internal const float RodChainScale = 0.4f;
    internal const float CagePoleScale = 0.35f;
    internal const float CagePolePush = 15f;
    internal const float CageNeutralScale = 0.9f;
    internal const float CageNeutralPush = 20f;
    internal const float CageLinkScale = 0.08f;
    internal const float FaradayPush = 35f;
    internal const float FaradayPhysical = 0.4f;
    internal const float ClapScale = 0.25f;
    internal const float ClapPush = 40f;
    internal const float ClapPhysical = 1f;
    internal const float MagnetStrikeScale =
        0.8f;
    internal const float SparkCone = 0.75f;
    internal const float SparkPrimaryScale =
        1f;
    internal const float SparkPrimaryPush = 40f;
    internal const float SparkPrimaryPhysical =
        0.45f;
    internal const float SparkJumpRadius = 8f;
    internal const float SparkJumpScale = 0.35f;
    internal const float SparkBounceRadius =
        6f;
    internal const float SparkBounceScale =
        0.2f;
    internal const float SparkResidualTick =
        0.4f;
    internal const float SparkResidualRadius =
        1.25f;
    internal const float SparkResidualScale =
        0.05f;
    /// <summary>
    /// Profile table; the earth rod entry is rank 2 with cost 24, cooldown 16, duration 4, damage 1
    /// and range 5.
    /// </summary>
    internal static readonly ThunderProfile[] All = {
        new("club_earthrod", ThunderKind.Rod, 2, 24f, 16f, 4f,
            1f, 5f)
    };

    /// <summary>
    /// Linear id search over All; with the current table only "club_earthrod" returns true.
    /// </summary>
    internal static bool Prepared(string id)
    {
        for (int index = 0; index < All.Length; index++)
            if (All[index].Id == id)
                return true;
        return false;
    }

    /// <summary>
    /// Opposite when the low bits differ, so (0,1) and (2,3) are opposite, (0,2) is not, and any
    /// negative index is not.
    /// </summary>
    internal static bool Opposite(int a, int b) =>
        a >= 0 && b >= 0 && ((a & 1) != (b & 1));

    internal static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);

    /// <summary>
    /// One and a half sine cycles over progress 0 to 1, scaled by 0.45; progress 1/6 gives 0.45.
    /// </summary>
    internal static float FissureOffset(float progress) =>
        Mathf.Sin(progress * Mathf.PI * 3f) * SparkPrimaryPhysical;

    /// <summary>
    /// Projects the point onto segment a-b with u clamped to [0,1]; a segment with squared length
    /// at or under 0.0001 is treated as point a. For a=(0,0,0), b=(4,0,0), p=(2,1,0), u is 0.5 and
    /// the result is 1; for p=(6,1,0), u clamps to 1 and the result is 5.
    /// </summary>
    internal static float SegmentDistanceSquared(
        float px,
        float py,
        float pz,
        float ax,
        float ay,
        float az,
        float bx,
        float by,
        float bz)
    {
        float dx = bx - ax;
        float dy = by - ay;
        float dz = bz - az;
        float lengthSquared = dx * dx + dy * dy + dz * dz;
        float u = lengthSquared > 0.0001f
            ? Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy + (pz - az) * dz) /
                lengthSquared)
            : 0f;
        float cx = px - ax - dx * u;
        float cy = py - ay - dy * u;
        float cz = pz - az - dz * u;
        return cx * cx + cy * cy + cz * cz;
    }
}

/// <summary>
/// One-shot latch that allows a single detonation before a deadline.
/// </summary>
internal sealed class RodGate
{
    private readonly float _expires;
    internal bool Consumed { get; private set; }

    internal RodGate(float start, float duration)
    {
        // Deadline is start plus duration; start 10 with duration 4 expires at 14.
        _expires = start + duration;
    }

    /// <summary>
    /// Refuses a non-finite time, an already consumed gate, the caster's own thunder, a position
    /// outside, or a time at or past expiry (13.9 passes, 14 fails). The first success consumes the
    /// gate for good.
    /// </summary>
    internal bool TryDetonate(float now, bool inside, bool ownThunder)
    {
        if (!ClubThunderRules.Finite(now) ||
            Consumed ||
            ownThunder ||
            !inside ||
            now >= _expires)
        {
            return false;
        }
        Consumed = true;
        return true;
    }
}

internal sealed class FaradayEffect : ThunderEffect
{
    /// <summary>
    /// Fissure paths indexed [branch][point]; the hit test reads points 0 to 12 of the first
    /// Fissures (3) branches.
    /// </summary>
    private readonly Vector3[][] _paths = ThunderPaths.Create();

    internal FaradayEffect(ThunderCast c) : base(c) { }

    internal override void Begin() => Release();
    /// <summary>
    /// Everything happens in Begin, so the effect ends on its first tick.
    /// </summary>
    internal override bool Tick() => false;

    private void Release()
    {
        Vector3 origin = Cast.Actor.transform.position;
        // Release direction comes from WeaponArtExecution.Flat, given the actor's forward and
        // Cast.Forward.
        Vector3 forward = WeaponArtExecution.Flat(
            Cast.Actor.transform.forward, Cast.Forward);

        Cast.Visual(ThunderLook.Fissures, origin,
            origin + forward * Cast.Range, .12f, .65f);
        // Paths are sampled between the actor and the range end before any hit test reads them.
        ThunderPaths.Sample(_paths, origin, origin + forward * Cast.Range);
        Cast.Collect(Hits, Cast.Actor.GetCenterPoint(), Cast.Range, -1f, ClubThunderRules.TargetBudget,
            null, 4f, true);
        for (int index = 0; index < Hits.Count; index++)
        {
            Vector3 hitCenter = Hits[index].GetCenterPoint();
            bool crossed = false;
            for (int branch = 0; branch < ClubThunderRules.Fissures && !crossed; branch++)
            {
                // Each segment tested runs between consecutive sampled points, lifted 0.45 above
                // the sampled positions.
                Vector3 previous = _paths[branch][0] +
                    Vector3.up * .45f;
                for (int segment = 1;
                    segment <= 12;
                    segment++)
                {
                    Vector3 point = _paths[branch][segment] +
                        Vector3.up * .45f;
                    // Width threshold is LinkWidth plus the target's radius, as in the cage link
                    // test.
                    float radius = ClubThunderRules.LinkWidth + Hits[index].GetRadius();
                    if (ClubThunderRules.SegmentDistanceSquared(
                            hitCenter.x,
                            hitCenter.y,
                            hitCenter.z,
                            previous.x,
                            previous.y,
                            previous.z,
                            point.x,
                            point.y,
                            point.z) <= radius * radius)
                    {
                        crossed = true;
                        break;
                    }
                    previous = point;
                }
            }
            // Characters within reach of any fissure segment take the Faraday strike once.
            if (crossed)
                Cast.Hit(Hits[index], ClubThunderRules.FaradayStrikeScale, ClubThunderRules.FaradayPush,
                    false, ClubThunderRules.FaradayPhysical, true,
                    0);
        }
    }
}

// Persistent charge at the hammer head.
internal sealed class RodChargeVisual : MonoBehaviour
{
    /// <summary>
    /// Two arcs of seven points each, reshaped every 0.07 seconds.
    /// </summary>
    private const int Arcs = 2;
    private const int Points = 7;
    private const float ArcRadius = 0.4f;
    private const float ReshapeEvery = 0.07f;

    private static readonly Color Blue = new(0.45f, 0.8f, 1f);
    private readonly SwordLightningStroke[] _arcs =
        new SwordLightningStroke[Arcs];
    private Light _light;
    private Humanoid _owner;
    private WeaponEmission _mace;
    private GameObject _weapon;
    private float _nextShape;
    private float _nextSpark;

    /// <summary>
    /// Runs every frame and hides unless the session player is alive, slash effects are on, a club
    /// is equipped and "club_earthrod" is prepared.
    /// </summary>
    private void LateUpdate()
    {
        var session = MTSwordPlugin.Current?.Session;
        Player player = session?.Player;
        bool earthRod = player != null && !player.IsDead() &&
            SwordPresentationConfig.SlashEffects &&
            player.GetCurrentWeapon()?.m_shared?.m_skillType ==
                Skills.SkillType.Clubs &&
            session.PreparedWeaponAttacks.IsPrepared("club_earthrod");
        if (!earthRod)
        {
            Hide();
            return;
        }

        GameObject weapon = WeaponEmission.Root(player);
        // The mace emission point is captured again when the player or weapon object changes, or
        // after Hide cleared it.
        if (_owner != player ||
            _weapon != weapon || _mace is null)
        {
            _owner = player;
            _weapon = weapon;
            _mace = WeaponEmission.Capture(player);
        }
        // Built lazily; Hide nulls the arcs, so the next visible frame rebuilds them.
        if (_arcs[0] is null)
            Build();

        Vector3 point = _mace.Point;
        float jitter = Mathf.PerlinNoise(Time.time * 14f, 0f);
        _light.transform.position = point;
        // Perlin noise at 14 times game time makes the light flicker at about 1.1 to 2.5
        // intensity.
        _light.intensity = 1.1f + 1.4f * jitter;

        if (Time.time >= _nextShape)
        {
            _nextShape = Time.time + ReshapeEvery;
            for (int arc = 0; arc < Arcs; arc++)
            {
                Vector3 start = point + Random.insideUnitSphere * ArcRadius * ArcRadius;
                Vector3 end = point + Random.onUnitSphere * ArcRadius;
                for (int index = 0; index < Points; index++)
                {
                    float t = index / (float)(Points - 1);
                    // Endpoints stay on the straight line and only the inner points are jittered.
                    Vector3 sway = index is not (0 or Points - 1)
                        ? Random.insideUnitSphere * ReshapeEvery
                        : Vector3.zero;
                    _arcs[arc].SetPoint(index, Vector3.Lerp(start, end, t) + sway);
                }
                _arcs[arc].Fade(.6f + ArcRadius * jitter);
            }
        }
        else
        {
            // Between reshapes, the arcs are only refreshed.
            for (int arc = 0; arc < Arcs; arc++)
                _arcs[arc].Refresh();
        }

        if (Time.time >= _nextSpark)
        {
            // Thunder sound is spaced randomly 1.4 to 2.6 seconds apart, and only plays when
            // ability sounds are on.
            _nextSpark = Time.time + Random.Range(1.4f, 2.6f);
            if (SwordPresentationConfig.AbilitySounds)
                SwordSourceAudio.Play(point, "trueno", 1, 0f);
        }
    }

    /// <summary>
    /// Creates the arcs under this transform plus a shadowless blue point light child, and
    /// schedules the first sound 0.3 s later.
    /// </summary>
    private void Build()
    {
        for (int arc = 0; arc < Arcs; arc++)
            _arcs[arc] = new SwordLightningStroke(transform, Points, .05f, Blue, true);

        var lightObject = new GameObject("MT_RodChargeLight");
        lightObject.transform.SetParent(transform, false);
        _light = lightObject.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.color = Blue;
        _light.range = 3.5f;
        _light.shadows = LightShadows.None;
        _nextSpark = Time.time + .3f;
    }

    /// <summary>
    /// Does nothing if not built. Otherwise it disposes the arcs and destroys every child of this
    /// transform, not only the light. It then clears the cached references so the next visible
    /// frame captures the mace and builds again.
    /// </summary>
    internal void Hide()
    {
        if (_arcs[0] is null)
            return;
        for (int index = 0; index < Arcs; index++)
        {
            _arcs[index]?.Dispose();
            _arcs[index] = null;
        }
        for (int child = transform.childCount - 1; child >= 0; child--)
            Destroy(transform.GetChild(child).gameObject);
        _light = null;
        _mace = null;
        _owner = null;
        _weapon = null;
    }

    /// <summary>
    /// Disabling the component tears everything down the same way.
    /// </summary>
    private void OnDisable() => Hide();
}
