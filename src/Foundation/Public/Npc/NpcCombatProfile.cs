/*
 * Attaches combat ranks and a seed to non-player characters and tracks enabled profiles in a
 * static list. Configure adds the component if it is missing, fills it in and raises Configured.
 * Then, on the network owner only, it writes the martial rank and seed to the actor's ZDO.
 * MartialRankOf and SeedOf read those ZDO values, so they work without the component, while body
 * rank lives only on the component.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc;

public sealed class NpcCombatProfile : MonoBehaviour
{
    static readonly List<NpcCombatProfile> Profiles = new List<NpcCombatProfile>();
    static readonly int MartialKey = "mt_npc_martial_rank".GetStableHashCode();
    static readonly int SeedKey = "mt_npc_martial_seed".GetStableHashCode();
    public static event Action<NpcCombatProfile> Configured;
    public Character Actor { get; private set; }
    /// <summary>
    /// A value of -1 marks a rank that has not been configured, and MartialRankOf also returns -1
    /// when nothing is stored.
    /// </summary>
    public int BodyRank { get; private set; } = -1;
    public int MartialRank { get; private set; } = -1;
    public int Seed { get; private set; }

    void Awake() { Actor = GetComponent<Character>(); }
    /// <summary>
    /// The Contains check keeps each profile listed only once.
    /// </summary>
    void OnEnable() { if (!Profiles.Contains(this)) Profiles.Add(this); }
    void OnDisable() { Profiles.Remove(this); }
    public static IReadOnlyList<NpcCombatProfile> Active => Profiles;
    public static int MartialRankOf(Character actor)
    {
        var view = actor != null ? actor.GetComponent<ZNetView>() : null;
        return view != null && view.IsValid() ? view.GetZDO().GetInt(MartialKey, -1) : -1;
    }
    public static int SeedOf(Character actor)
    {
        var view = actor != null ? actor.GetComponent<ZNetView>() : null;
        return view != null && view.IsValid() ? view.GetZDO().GetInt(SeedKey, 0) : 0;
    }

    public static void Configure(Character actor, int bodyRank, int martialRank, int seed)
    {
        if (actor == null || actor.IsPlayer()) return;
        var profile = actor.GetComponent<NpcCombatProfile>() ?? actor.gameObject.AddComponent<NpcCombatProfile>();
        profile.BodyRank = bodyRank;
        profile.MartialRank = martialRank;
        profile.Seed = seed;
        Action<NpcCombatProfile> configured = Configured;
        // Listeners run before the ZDO write, and they also run on peers that do not own the
        // actor.
        if (configured != null) configured(profile);
        var view = actor.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner()) return;
        view.GetZDO().Set(MartialKey, martialRank);
        view.GetZDO().Set(SeedKey, seed);
    }
}
