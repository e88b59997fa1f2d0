namespace PRIRONOR.Companions.Runtime;

using System.Collections.Generic;
using PRIRONOR.Companions.Localization;
using PRIRONOR.Companions.Party;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

/// <summary>
/// The rank powers of an adventurer companion: regeneration, a damage reduction, a timed fury
/// with a damage bonus, and a taunt that pulls nearby enemies onto the companion.
/// </summary>
internal sealed class CompanionRankPowers
{
    /// <summary>
    /// This is hashed in the same way as CompanionKeys. It holds the fury end time on the ZDO in
    /// CompanionWorld.Now seconds.
    /// </summary>
    private static readonly int FuryUntilKey = StringExtensionMethods.GetStableHashCode("mt_npc_fury_until");

    private readonly CompanionNpc _owner;
    /// <summary>
    /// Zero means no tick has happened yet, so the first Tick computes a zero delta and does
    /// nothing.
    /// </summary>
    private float _lastTick;
    /// <summary>
    /// This is kept in the clock of Tick's now argument. The fury end time on the ZDO uses world
    /// time instead.
    /// </summary>
    private float _furyReadyAt;
    private float _nextTaunt;
    private UnityEngine.Light _furyLight;
    private static readonly UnityEngine.Color FuryColor = new(1f, 0.15f, 0.05f);
    private static readonly List<Character> TauntNearby = new();

    internal CompanionRankPowers(CompanionNpc owner) => _owner = owner;

    /// <summary>
    /// Non-adventurers get -1, which makes Tick return early, so none of the powers apply to them.
    /// </summary>
    private int PowerRank => _owner.IsAdventurer ? _owner.Rank : -1;

    private int PowerRole => _owner.IsAdventurer ? (int)_owner.Role : -1;

    /// <summary>Fury lasts until a timestamp kept on the ZDO.</summary>
    internal bool FuryActive
    {
        get
        {
            var zdo = _owner.Zdo;
            // Example: fury started at world time 1000 stores 1012, so this is true until Now
            // passes 1012.
            return zdo != null && zdo.GetFloat(FuryUntilKey, 0f) > (float)CompanionWorld.Now();
        }
    }

    /// <summary>
    /// Example: a bonus of 0.25 gives 1.25 while fury lasts, and 1 otherwise.
    /// </summary>
    internal float FuryFactor => FuryActive ? 1f + RankPowerRules.FuryBonus(PowerRank, PowerRole) : 1f;

    /// <summary>
    /// Example: a reduction of 0.2 gives 0.8.
    /// </summary>
    internal float GuardFactor => 1f - RankPowerRules.GuardReduction(PowerRank);

    internal void Tick(float now)
    {
        // The gap is capped at 1 s, so after a 30 s pause regeneration heals only one second's
        // worth.
        var delta = _lastTick > 0f ? Mathf.Min(now - _lastTick, 1f) : 0f;
        _lastTick = now;

        var body = _owner.Body;
        // _lastTick is already updated above, so a skipped tick does not pile its time onto the
        // next one.
        if (body == null || delta <= 0f || PowerRank < 0) return;

        var inFight = _owner.InFight(now);
        var ceiling = body.GetMaxHealth();
        var regen = RankPowerRules.RegenPerSecond(PowerRank, inFight);
        // Example: 200 max health, a rate of 0.01 per second, a factor of 1 and a delta of 0.5
        // heal 1 point.
        if (regen > 0f && body.GetHealth() < ceiling)
            body.Heal(ceiling * regen * PRIRONOR.Companions.Public.NpcBodyApi.RegenFactorFor(body, _owner.Rank) * delta, false);

        if (inFight
            && RankPowerRules.ShouldEnterFury(PowerRank, PowerRole, body.GetHealthPercentage(), now, _furyReadyAt))
        {
            // The 60 s cooldown starts at entry. The 12 s duration below is world time, so both
            // clocks must run for fury to end.
            _furyReadyAt = now + 60f;
            _owner.Zdo?.Set(FuryUntilKey, (float)CompanionWorld.Now() + 12f);
            _owner.Say(Tr.Get("rank_fury"));
        }

        // The taunt pulls nearby enemies with an alert.
        if (inFight && now >= _nextTaunt && RankPowerRules.CanTaunt(PowerRank, PowerRole)) Taunt(body, now);
    }

    private void Taunt(Humanoid body, float now)
    {
        var center = _owner.transform.position;
        // This fills a shared static buffer, so the list is only valid during this call.
        NpcNeighborhood.Gather(center, 12f, TauntNearby);
        var count = 0;
        for (var index = 0; index < TauntNearby.Count; index++)
        {
            var creature = TauntNearby[index];
            if (creature == null || creature.IsDead() || creature == body || !BaseAI.IsEnemy(body, creature) || creature.IsBoss())
                continue;
            if ((creature.transform.position - center).sqrMagnitude > 12f * 12f) continue;
            // Creatures already targeting the companion are skipped and not counted.
            if (creature.GetBaseAI() is not MonsterAI ai || ai.GetTargetCreature() == body) continue;
            NpcTargetRequests.Set(ai, body, NpcAlertChange.Alert);
            count++;
        }

        // The 15 s cooldown starts only if someone was pulled, so a taunt with nobody to pull is
        // retried on the next tick.
        if (count == 0) return;
        _nextTaunt = now + 15f;
        _owner.Say(Tr.Get("rank_taunt"));
    }

    /// <summary>A point light at the owner's chest while the fury lasts.</summary>
    internal void UpdateLook()
    {
        var body = _owner.Body;
        var show = body != null && !body.IsDead() && FuryActive;
        // The light exists exactly while fury should show. It is created once and destroyed once
        // rather than every frame.
        if (show == (_furyLight != null)) return;
        if (!show)
        {
            Object.Destroy(_furyLight.gameObject);
            _furyLight = null;
            return;
        }

        var glow = new GameObject("MT_CompanionFury");
        // Passing false keeps the local offset, which puts the light 1.2 m above the owner's
        // origin.
        glow.transform.SetParent(_owner.transform, false);
        glow.transform.localPosition = Vector3.up * 1.2f;
        _furyLight = glow.AddComponent<UnityEngine.Light>();
        _furyLight.color = FuryColor;
        _furyLight.range = 4f;
        _furyLight.intensity = 2.5f;
    }
}
