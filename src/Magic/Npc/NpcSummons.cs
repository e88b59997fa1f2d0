/*
 * Spawns NPC summons in a row in front of the caster, capped per caster by tracking which of its
 * summons are still alive. Cast resolves prefab, count, lifetime, level and scale from the id,
 * then trims the count to the free capacity. It then places, times, levels and tames each minion.
 * Living keeps each caster's list pruned and is the only code that reads the shared dictionary.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution;
using PRIRONOR.Magic.Execution.SupportParity;
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;
namespace PRIRONOR.Magic.Npc {
    internal static class NpcSummons
    {
        internal const int MaxAlive = 4;
        private const float MountSeconds = 120f;
        /// <summary>
        /// Cast accepts only the ids listed here.
        /// </summary>
        private static readonly string[] Ids = { "invocar_lobo", "espiritus_fuego", "invocar_bestia",
            "invocar_asksvin", "invocar_alce", "llamada_enjambre", "raiz_guardiana", "invocar_golem",
            "invocar_draken", "invocar_dragon", "invocar_esqueletos" };
        /// <summary>
        /// Keyed by the caster's instance id; each list holds the Character of every tracked
        /// summon.
        /// </summary>
        private static readonly Dictionary<int, List<Character>> Alive = new Dictionary<int, List<Character>>();

        internal static bool Supports(string id) { return Array.IndexOf(Ids, id) >= 0; }

        internal static bool Cast(Humanoid actor, string id)
        {
            // Only the owning instance of a living caster may summon.
            if (actor == null || actor.IsDead() || !actor.IsOwner() || !Supports(id)) return false;
            string prefab;
            int count, level;
            float seconds, scale;
            bool big;
            if (id == "invocar_esqueletos")
            {
                // Skeleton legion: four skeletons for 90 seconds.
                prefab = "Skeleton"; count = 4; seconds = 90f; level = SkeletonLegionRules.Level(6);
                scale = 1f; big = false;
            }
            else
            {
                SupportSummonProfile profile = SupportSpellRules.Summon(id);
                prefab = profile.Prefab; count = profile.Count; level = profile.Level;
                scale = profile.Scale; big = profile.Big;
                // Profiles marked Saddle last the fixed mount time instead of their own duration.
                seconds = profile.Saddle ? MountSeconds : profile.Seconds;
            }
            GameObject source = MagicFx.Prefab(prefab);
            if (source == null) return false;
            List<Character> living = Living(actor);
            // With 3 alive and a profile count of 2, capacity 1 spawns one minion; at 4 alive,
            // nothing is summoned.
            int capacity = MaxAlive - living.Count;
            if (capacity <= 0) return false;
            if (count > capacity) count = capacity;
            // Summons of player-faction casters are tamed.
            bool tamed = actor.m_faction == Character.Faction.Players;
            Color color = prefab == "Surtling" ? new Color(1f, 0.5f, 0.12f) : SummoningVisual.Arcane;
            bool summoned = false;
            for (int i = 0; i < count; i++)
            {
                // Minions stand 2.5 ahead, spaced 1.5 apart around the center; a count of 3 gives
                // sideways offsets of -1.5, 0 and 1.5.
                Vector3 point = actor.transform.position + actor.transform.forward * 2.5f
                    + actor.transform.right * (i - (count - 1) / 2f) * 1.5f;
                float ground;
                // Snaps the point to ground height when the zone system can report it; otherwise
                // it keeps the caster's height.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out ground)) point.y = ground;
                SummoningVisual.Circle(point, big ? 2.6f : 1.5f, color, 2.2f);
                SummoningVisual.Appear(point, big ? 2.5f : 1.5f, color);
                GameObject minion = UnityEngine.Object.Instantiate(source, point, actor.transform.rotation);
                if (minion == null) continue;
                if (scale != 1f) minion.transform.localScale *= scale;
                SupportSummonLifetime.Set(minion, seconds, 0L);
                Character character = minion.GetComponent<Character>();
                // A minion without a Character still counts as summoned but is not tracked against
                // the cap.
                if (character != null)
                {
                    if (level > 1) character.SetLevel(level);
                    if (tamed) character.SetTamed(true);
                    living.Add(character);
                }
                summoned = true;
            }
            return summoned;
        }

        private static List<Character> Living(Character actor)
        {
            // Creates the list on first use and drops null or dead entries, so the cap counts only
            // living summons.
            int k = actor.GetInstanceID();
            List<Character> list;
            if (!Alive.TryGetValue(k, out list)) Alive[k] = list = new List<Character>();
            for (int i = list.Count - 1; i >= 0; i--)
                if (list[i] == null || list[i].IsDead()) list.RemoveAt(i);
            return list;
        }
    }
}
