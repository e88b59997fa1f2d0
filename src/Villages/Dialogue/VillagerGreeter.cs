/*
 * Shows floating chat text above nearby villagers for the local player and rescans twice a second.
 * Greeting decisions go to VillagerGreetingRules with the day each villager was last greeted,
 * keyed by instance id. The player's standing tier picks the greeting line. Every IntervalSeconds
 * one villager may also address a nearby partner with a small-talk line.
 */
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.World;
using PRIRONOR.Villages.Villagers;
using UnityEngine;
using WorldState = PRIRONOR.Foundation.Public.World.IAdventurerStandingService;

namespace PRIRONOR.Villages.Dialogue;

/// <summary>Visible town-crier cadence. No authority: one local query when someone walks up.</summary>
internal sealed class VillagerGreeter : MonoBehaviour
{
    /// <summary>
    /// Cleared on disable, so re-enabling forgets every earlier greeting.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, long> _lastGreetedDay = new(16);
    private WorldState? _standing;
    private float _nextTick;
    private float _nextChat;
    private int _chatTurn;
    private string? _lastChatKey;

    private void OnEnable() => MTFoundationPlugin.TryGetAdventurerStanding(out _standing);
    private void OnDisable()
    {
        _standing = null;
        _lastGreetedDay.Clear();
    }

    private void Update()
    {
        if (Time.time < _nextTick) return;
        // _nextTick starts at zero, so the first frame always scans.
        _nextTick = Time.time + .5f;
        Player? player = Player.m_localPlayer;
        if (player == null || player.IsDead() || EnvMan.instance == null || Chat.instance == null) return;
        long day = EnvMan.instance.GetDay();
        Vector3 playerPosition = player.transform.position;
        var villagers = VillagerBrain.Active;
        for (int i = 0; i < villagers.Count; i++)
        {
            VillagerBrain villager = villagers[i];
            Character? body = villager != null ? villager.Body : null;
            if (body == null) continue;
            int id = villager.GetInstanceID();
            // -1 marks a villager that has never been greeted.
            long last = _lastGreetedDay.TryGetValue(id, out long stored) ? stored : -1;
            float distance = (body.transform.position - playerPosition).sqrMagnitude;
            if (!VillagerGreetingRules.ShouldGreet(last, day, distance, villager.InDanger)) continue;
            _lastGreetedDay[id] = day;
            // The standing lookup is retried here in case it was unavailable when the component
            // was enabled.
            if (_standing == null) MTFoundationPlugin.TryGetAdventurerStanding(out _standing);
            int rank = 0;
            // A failed rank lookup passes false, and rank stays 0.
            StandingTier tier = VillagerGreetingRules.Tier(_standing != null && _standing.TryGetRank(player, out rank), rank);
            // Adding the role number to the day varies the line between roles and from day to day.
            string text = Localization.Tr.Get(VillagerGreetingRules.Key(tier, (int)villager.Role + (int)day));
            Chat.instance.SetNpcText(body.gameObject, Vector3.up * 2.2f, 20f, 5f, string.Empty, text, false);
        }
        if (Time.time >= _nextChat) SmallTalk(playerPosition);
    }

    private void SmallTalk(Vector3 playerPosition)
    {
        // The next attempt is scheduled first, so even when no pair qualifies the check waits the
        // full 30 seconds.
        _nextChat = Time.time + VillagerSocialRules.IntervalSeconds;
        var villagers = VillagerBrain.Active;
        if (villagers.Count < 2) return;
        VillagerActivity activity = VillagerBrain.CurrentActivity;
        for (int n = 0; n < villagers.Count; n++)
        {
            // Starting at _chatTurn rotates who speaks first; _chatTurn advances only after a line
            // is shown.
            VillagerBrain? speaker = villagers[(n + _chatTurn) % villagers.Count];
            Character? first = speaker != null ? speaker.Body : null;
            if (first == null) continue;
            for (int m = 0; m < villagers.Count; m++)
            {
                VillagerBrain? other = villagers[m];
                Character? listener = other != null && other != speaker ? other.Body : null;
                if (listener == null) continue;
                // A pair qualifies only during Gather, with neither villager in danger, the two
                // within 5 units of each other and the speaker within 20 units of the player.
                if (!VillagerSocialRules.CanChat(activity, speaker!.InDanger || other!.InDanger,
                    (first.transform.position - listener.transform.position).sqrMagnitude,
                    (first.transform.position - playerPosition).sqrMagnitude)) continue;
                bool wet = EnvMan.instance != null && EnvMan.IsWet();
                _lastChatKey = VillagerSocialRules.LineKey(speaker.Role, wet, _chatTurn, _lastChatKey);
                _chatTurn++;
                Chat.instance.SetNpcText(first.gameObject, Vector3.up * 2.2f, 20f, 6f, string.Empty, Localization.Tr.Get(_lastChatKey), false);
                // Only one line is shown per interval, because the first qualifying pair ends the
                // search.
                return;
            }
        }
    }
}
