/*
 * Drives Touki mantles for NPC bodies on a quarter-second throttle. Each pass collects body
 * snapshots and creates a mantle state for an NPC the first time its rank and melee state qualify.
 * It then refills that state's reserve, ticks it, and publishes presentation and Touki vitals. An
 * NPC without state or mantle only has an active presentation switched off. Afterwards, states of
 * null, dead or non-owned characters are published inactive and dropped, and Clear does the same
 * for every state.
 */
using System.Collections.Generic;
using PRIRONOR.Companions.Public;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Touki.Public;
using PRIRONOR.Touki.Resources;
using UnityEngine;

namespace PRIRONOR.Companions.Touki
{
    internal sealed class CompanionMantleDriver
    {
        const float Interval = .25f;
        readonly List<NpcBodySnapshot> _snapshots = new List<NpcBodySnapshot>();
        readonly Dictionary<Character, NpcMantleRules> _states =
            new Dictionary<Character, NpcMantleRules>();
        readonly List<Character> _stale = new List<Character>();
        float _next;

        internal void Update()
        {
            float time = Time.time;
            if (time < _next) { return; }
            // The next run is scheduled from the current time, so a long frame delays passes
            // rather than queuing them.
            _next = time + Interval;
            NpcBodyApi.Collect(_snapshots);

            for (int i = 0; i < _snapshots.Count; i++)
            {
                NpcBodySnapshot npc = _snapshots[i];
                NpcMantleRules state;
                if (!_states.TryGetValue(npc.Body, out state))
                {
                    if (!NpcMantleRules.HasMantle(npc.Rank, npc.Melee))
                    {
                        // Only bodies still shown active are reset, so unqualified NPCs cost
                        // nothing on later passes.
                        if (!NpcToukiPresentation.IsPublishedActive(npc.Body)) { continue; }
                        NpcToukiPresentation.Publish(npc.Body, false, 0);
                        NpcToukiPresentation.PublishBody(npc.Body, 0);
                        continue;
                    }
                    // Reserve capacity comes from the body level of the NPC's rank.
                    state = new NpcMantleRules(ToukiBodyApi.MantleFatigue, ToukiBodyApi.Capacity(NpcMantleRules.Level(npc.Rank)));
                    _states[npc.Body] = state;
                    NpcToukiPresentation.Attach(npc.Body);
                    NpcToukiPresentation.Publish(npc.Body, false, 0);
                    NpcToukiPresentation.PublishBody(npc.Body, NpcMantleRules.Level(npc.Rank));
                }

                int bodyLevel = NpcMantleRules.Level(npc.Rank);
                state.Refill(time,
                    ToukiBodyApi.RegenPerSecond(state.Reserve.Max, bodyLevel, false, state.Active),
                    ToukiBodyApi.RegenDelay);
                // Presentation is republished only when Tick returns true, whereas vitals go out
                // on every pass.
                if (state.Tick(npc.Rank, npc.Melee, npc.InCombat, npc.Body.GetHealthPercentage(), time, ToukiBodyApi.MantleDuration(bodyLevel)))
                {
                    NpcToukiPresentation.Publish(npc.Body, state.Active, NpcMantleRules.Level(npc.Rank));
                }
                NpcVitals.Publish(npc.Body, NpcVitalKind.Touki, state.Reserve.Charge,
                    state.Reserve.Max, 0f);
            }

            _stale.Clear();
            // Stale keys are gathered first because the dictionary cannot be changed while it is
            // being enumerated.
            foreach (KeyValuePair<Character, NpcMantleRules> e in _states)
            {
                if (e.Key == null || e.Key.IsDead() || !e.Key.IsOwner())
                { _stale.Add(e.Key); }
            }
            for (int i = 0; i < _stale.Count; i++)
            {
                // A destroyed character compares equal to null under Unity's operator, so it is
                // removed without publishing.
                if (_stale[i] != null)
                {
                    NpcToukiPresentation.Publish(_stale[i], false, 0);
                }
                _states.Remove(_stale[i]);
            }
        }

        internal void Clear()
        {
            foreach (KeyValuePair<Character, NpcMantleRules> entry in _states)
            {
                if (entry.Key != null)
                {
                    NpcToukiPresentation.Publish(entry.Key, false, 0);
                }
            }
            _states.Clear();
        }
    }
}
