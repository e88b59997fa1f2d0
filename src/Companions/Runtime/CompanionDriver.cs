/*
 * Pumps companion logic each frame. Every 0.5 s it runs the hire, snapshot, retreat and camp meal
 * ticks once and restarts a pass over the loaded roster. Each frame it ticks a slice of that
 * roster, spreading the whole pass across the interval.
 */
using PRIRONOR.Companions.Hiring;
using PRIRONOR.Companions.Life;
using PRIRONOR.Companions.Party;
using UnityEngine;

namespace PRIRONOR.Companions.Runtime
{
    internal sealed class CompanionDriver : MonoBehaviour
    {
        private const float Interval = 0.5f;
        private float _cycleStart;
        private int _next;

        private void Update()
        {
            float now = Time.time;
            var player = Player.m_localPlayer;
            var roster = PartyRoster.Instance.Loaded;

            if (now >= _cycleStart + Interval)
            {
                _cycleStart = now;
                _next = 0;
                HireService.Tick(now, player);
                CompanionSnapshot.Tick(now, player);
                CompanionRetreat.Tick(now);
                CampMeal.Cycle();
            }

            // The slice covers the roster in one interval plus one spare; e.g. 20 companions at
            // 0.016 s per frame gives ceil(0.64) + 1 = 2 per frame. A new cycle restarts at index
            // 0 even if the previous pass did not finish.
            int perFrame = Mathf.Max(1, Mathf.CeilToInt(roster.Count * Time.deltaTime / Interval) + 1);
            int done = 0;
            while (done < perFrame && _next < roster.Count)
            {
                CompanionNpc c = roster[_next];
                if (c != null)
                    c.Tick(now, player);
                done++;
                _next++;
            }
        }

        /// <summary>
        /// Clears hire state and shuts down camp meal work whenever the driver is disabled, which
        /// also happens before it is destroyed.
        /// </summary>
        private void OnDisable()
        {
            HireService.Clear();
            CampMeal.Shutdown();
        }
    }
}
