/*
 * Exposes companion bodies to other body managers and lets one outside provider add health and
 * regeneration. Collect walks the party roster's loaded companions first. It then walks every
 * active combat profile that is not already in the roster, skipping dead bodies and bodies this
 * client does not own, and fills a caller-owned list with per-body snapshots cached in a weak
 * table. Register stores a single provider in a static field; ExtraFor and RegenFactorFor read
 * that field, clamp or convert its answer, and fall back to neutral values when it is absent or
 * throws. Disposing the lease clears the field only if it still holds that provider.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PRIRONOR.Companions.Backpack;
using PRIRONOR.Companions.Party;
using PRIRONOR.Companions.Runtime;
using PRIRONOR.Foundation.Public.Npc;
using Object = UnityEngine.Object;

namespace PRIRONOR.Companions.Public;

/// <summary>Read-only, source-neutral data about a live companion body for another body manager.</summary>
public sealed class NpcBodySnapshot
{
    public Character Body;
    public int Rank;
    public bool Melee;
    /// <summary>The body's AI is alerted against a living hostile target.</summary>
    public bool InCombat;
}

/// <summary>Total extra health for a managed companion body.</summary>
public interface INpcBodyProvider
{
    float ExtraMaxHealth(Character npc, int bodyRank);

    /// <summary>Multiplies health regeneration only.</summary>
    float HealthRegenBonus(Character npc, int bodyRank);
}

/// <summary>Registration and supply interfaces for standalone NPC mods.</summary>
public static class NpcBodyApi
{
    /// <summary>
    /// The single installed provider; a later Register replaces it, and null means no extra health
    /// and a regeneration factor of 1.
    /// </summary>
    internal static INpcBodyProvider Provider;

    /// <summary>
    /// Returns the same snapshot object for an actor on each call, so Collect overwrites instances
    /// that an earlier list may still hold.
    /// </summary>
    private static NpcBodySnapshot Snapshot(Character actor)
    {
        if (Snapshots.TryGetValue(actor, out NpcBodySnapshot value))
        {
            return value;
        }
        value = new NpcBodySnapshot { Body = actor };
        Snapshots.Add(actor, value);
        return value;
    }

    /// <summary>
    /// Fills <paramref name="into"/> with every loaded companion body and every other actor with an active combat
    /// profile that this client owns. The caller supplies and reuses the list so polling does not create garbage.
    /// </summary>
    public static int Collect(List<NpcBodySnapshot> into)
    {
        if (into == null)
        {
            return 0;
        }
        // Clearing first makes the returned count this call's bodies only, not an accumulation
        // across polls.
        into.Clear();

        List<Runtime.CompanionNpc> companions = PartyRoster.Instance.Loaded;
        for (int i = 0; i < companions.Count; i++)
        {
            Runtime.CompanionNpc companion = companions[i];
            Humanoid body = companion != null ? companion.Body : null;
            if (body == null || body.IsDead() || !body.IsOwner())
            {
                continue;
            }
            AdventurerRole role = companion.Role;
            BaseAI ai = body.GetBaseAI();
            NpcBodySnapshot data = Snapshot(body);
            // A combat profile's body rank wins over the companion's own rank when the body has
            // one.
            data.Rank = body.GetComponent<NpcCombatProfile>()?.BodyRank ?? companion.Rank;
            // Melee when the companion's rank is 6 or more, or it is an adventurer with the
            // default role or Tank; otherwise only when a profile reports body rank 5 or more,
            // with no profile counting as -1. Rank 3, not an adventurer, profile rank 5 gives
            // melee; the same body without a profile does not.
            data.Melee = companion.Rank >= 6 || (companion.IsAdventurer && (role == default(AdventurerRole) || role == AdventurerRole.Tank))
                ? true : (body.GetComponent<NpcCombatProfile>()?.BodyRank ?? -1) >= 5;
            data.InCombat = Engaged(body, ai);
            into.Add(data);
        }

        IReadOnlyList<NpcCombatProfile> profiles = NpcCombatProfile.Active;
        for (int i = 0; i < profiles.Count; i++)
        {
            NpcCombatProfile profile = profiles[i];
            Character body = profile.Actor;
            // Bodies the roster knows were handled by the first loop, so each companion gets one
            // snapshot.
            if (body == null || body.IsDead() || !body.IsOwner() || PartyRoster.Instance.Of(body) != null)
            {
                continue;
            }
            BaseAI ai = body.GetBaseAI();
            NpcBodySnapshot data = Snapshot(body);
            data.Rank = profile.BodyRank;
            // Actors outside the roster that have a combat profile are always reported as melee.
            data.Melee = true;
            data.InCombat = Engaged(body, ai);
            into.Add(data);
        }
        return into.Count;
    }

    /// <summary>
    /// True only with a target that is alive, an alerted AI and a target hostile to the body; a
    /// null AI gives false before it is used.
    /// </summary>
    private static bool Engaged(Character body, BaseAI ai)
    {
        Character target = ai != null ? ai.GetTargetCreature() : null;
        return target != null && !target.IsDead() && ai.IsAlerted() && BaseAI.IsEnemy(body, target);
    }

    /// <summary>
    /// Weakly keyed by the actor, so an entry goes away once its Character is collected and needs
    /// no cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<Character, NpcBodySnapshot> Snapshots = new();
    /// <summary>
    /// Installs a body provider and refreshes every loaded companion body. Disposing the returned lease removes it.
    /// </summary>
    public static IDisposable Register(INpcBodyProvider provider)
    {
        // Replaces any earlier provider without disposing that provider's lease; the older lease
        // no longer matches, so its Dispose leaves this one installed.
        Provider = provider;
        RefreshAll();
        return new Lease(provider);
    }

    internal static float ExtraFor(Character npc, int rank)
    {
        // Read once into a local so a Dispose running in between cannot null the field between the
        // check and the call.
        INpcBodyProvider provider = Provider;
        if (provider == null || npc == null)
        {
            return 0f;
        }
        try
        {
            float value = provider.ExtraMaxHealth(npc, rank);
            // NaN and negative answers become 0 and large ones are capped at 1000; 2500 gives
            // 1000, -3 gives 0, and positive infinity also gives 1000.
            return float.IsNaN(value) || value < 0f ? 0f : Math.Min(value, 1000f);
        }
        catch (Exception error)
        {
            // A throwing provider is logged and treated as giving no extra health, so the
            // exception does not reach the caller.
            UnityEngine.Debug.LogException(error);
            return 0f;
        }
    }

    internal static float RegenFactorFor(Character npc, int rank)
    {
        INpcBodyProvider provider = Provider;
        if (provider == null || npc == null)
        {
            return 1f;
        }
        try
        {
            // The raw bonus goes through StrengthRules.RegenFactor; 1 is the neutral factor used
            // without a provider.
            return StrengthRules.RegenFactor(provider.HealthRegenBonus(npc, rank));
        }
        catch (Exception error)
        {
            UnityEngine.Debug.LogException(error);
            return 1f;
        }
    }

    private static void RefreshAll()
    {
        List<Runtime.CompanionNpc> companions = PartyRoster.Instance.Loaded;
        for (int i = 0; i < companions.Count; i++)
        {
            companions[i]?.RefreshBody();
        }
    }
    /// <summary>
    /// Dispose clears the global only while this same instance is installed, then drops its
    /// reference so repeated calls do nothing.
    /// </summary>
    private sealed class Lease(INpcBodyProvider provider) : IDisposable
    {
        private INpcBodyProvider _provider = provider;
        public void Dispose()
        {
            if (_provider != null && ReferenceEquals(Provider, _provider))
            {
                // Loaded bodies are refreshed again after removal, as Register does after
                // installing.
                Provider = null;
                RefreshAll();
            }
            _provider = null;
        }
    }
}
