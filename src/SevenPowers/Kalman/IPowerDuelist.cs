/*
 * Lets tournament code run a fighter without knowing its concrete type: its character, AI, synced
 * data, authority and duel state. EnterDuel starts a bout against a challenger, and FinishDuel
 * reports its result.
 */
using UnityEngine;

namespace PRIRONOR.SevenPowers.Kalman
{
    /// <summary>Minimal public contract for a tournament fighter.</summary>
    internal interface IPowerDuelist
    {
        Character Character { get; }
        MonsterAI Ai { get; }
        ZDO Data { get; }
        bool HasAuthority { get; }
        HonorDuel Duel { get; set; }
        bool InDuel { get; }
        long DuelPlayerId { get; }
        bool DuelLethal { get; }
        GameObject gameObject { get; }
        Transform transform { get; }
        string GetHoverName();
        void EnterDuel(Player challenger, bool lethal);
        void FinishDuel(Player challenger, bool won, bool lethal);
    }
}
