/*
 * Broadcasts a club-stand taunt so that hostile creatures near the player take that player as
 * their target on whichever peer owns them. Broadcast sends the player's ZDOID to everybody over a
 * routed RPC. If there is no router or no network id, it provokes locally instead. OnTaunt
 * resolves the id back to a living Player and calls Provoke. Provoke only retargets creatures
 * whose ZNetView this peer owns. Register is driven by a Harmony postfix on Game.Start.
 */
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Foundation.Public.Npc;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs;

internal static class ClubStandTauntRpc
{
    /// <summary>
    /// Sender and receivers must use the same name for the handler to match.
    /// </summary>
    private const string RpcName = "MT_Sword_ClubStandTaunt_v1";
    /// <summary>
    /// Router instance already holding the handler, so repeated Game.Start calls on the same router
    /// register nothing twice.
    /// </summary>
    private static ZRoutedRpc _registeredRouter;

    internal static void Register()
    {
        ZRoutedRpc router = ZRoutedRpc.instance;
        // A different router instance fails the reference check and gets the handler registered
        // afresh.
        if (router is null || ReferenceEquals(router, _registeredRouter))
            return;

        router.Register<ZDOID>(RpcName, OnTaunt);
        _registeredRouter = router;
    }

    internal static void Broadcast(Player player)
    {
        if (player == null)
            return;

        ZRoutedRpc router = ZRoutedRpc.instance;
        ZDOID id = player.GetZDOID();
        // With no router or no network id nothing can be routed, so the taunt only reaches
        // creatures this client owns.
        if (router is null || id.IsNone())
        {
            Provoke(player);
            return;
        }

        SwordProfiler.CountRpc();
        router.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, id);
    }

    private static void OnTaunt(long sender, ZDOID id)
    {
        // Without a scene the id cannot be resolved, so the taunt is dropped on this peer.
        if (ZNetScene.instance == null)
            return;

        GameObject instance = ZNetScene.instance.FindInstance(id);
        Player player = instance != null ? instance.GetComponent<Player>() : null;
        // A player that is not loaded here, or is already dead, produces no taunt.
        if (player != null && !player.IsDead())
            Provoke(player);
    }

    private static void Provoke(Player player)
    {
        // Compared against squared distances to skip the square root; a creature 14 m away gives
        // 196, which is within 225.
        const float radiusSquared = 15f * 15f;

        foreach (Character character in SwordQuery.All)
        {
            // Only living, untamed, non-player, non-boss enemies of the player within 15 m
            // qualify.
            if (character == null ||
                character.IsDead() ||
                character.IsPlayer() ||
                character.IsTamed() ||
                character.IsBoss() ||
                !BaseAI.IsEnemy(player, character) ||
                (character.transform.position - player.transform.position)
                    .sqrMagnitude > radiusSquared)
            {
                continue;
            }

            ZNetView view = character.GetComponent<ZNetView>();
            // Only the owning peer changes a creature's AI, so every peer can run this loop
            // without alerting the same creature more than once.
            if (view == null || !view.IsValid() || !view.IsOwner())
                continue;

            MonsterAI ai = character.GetBaseAI() as MonsterAI;
            if (ai == null)
                continue;
            // Alerts the monster AI and makes the taunting player its target.
            NpcTargetRequests.Set(ai, player, NpcAlertChange.Alert);
        }
    }
}

[HarmonyPatch(typeof(Game), "Start")]
internal static class ClubStandTauntRegistrationPatch
{
    /// <summary>
    /// Harmony runs this after Game.Start, once the routed RPC instance can exist.
    /// </summary>
    private static void Postfix()
    {
        ClubStandTauntRpc.Register();
    }
}
