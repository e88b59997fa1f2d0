/*
 * Registers three raider creature prefabs, each cloned from a skeleton or draugr base and rebuilt
 * as a human with no drops or gear. On the server it rolls once a minute per player for a band to
 * appear 70 to 140 units away. Register must run before Create, because Create looks up the troop
 * and leader prefabs by name in the scene and spawns nothing if either is missing. Update fills a
 * player-position list that FarFromPlayers reads, and AnyNear reuses one static list for every
 * neighbourhood query. Create places a leader, then rings members around it and links each member
 * to the leader's network id.
 */
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Foundation.Public.World;
using PRIRONOR.Guild.Guards;
using PRIRONOR.Guild.Localization;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Guild.Encounters
{
    /// <summary>
    /// Barbarian bands around the guild territory — raiders the guild meets as a threat, not as
    /// friendlies. How likely a band is depends on the date and on whether guards are nearby.
    /// </summary>
    internal sealed class GuildBanditSpawner : MonoBehaviour
    {
        internal const string TroopPrefab = "MT_BarbaroNomada";
        internal const string LeaderPrefab = "MT_BarbaroJefe";
        internal const string RenegadePrefab = "MT_AventureroRenegado";

        /// <summary>
        /// Registers the three kinds of raider.
        /// </summary>
        internal static void RegisterPrefabs(ManualLogSource logger)
        {
            Register(TroopPrefab, "guild_bandit_name", false, logger);
            Register(LeaderPrefab, "guild_bandit_leader_name", true, logger);
            Register(RenegadePrefab, "guild_renegade_name", false, logger);
        }


        /// <summary>
        /// Returns null, and adds nothing to the creature manager, when neither base prefab exists,
        /// when the creature yields no prefab, or when the human body cannot be applied. Otherwise
        /// it registers the creature and returns its prefab, whose name is later used to look it up
        /// in the scene.
        /// </summary>
        internal static GameObject Register(string name, string nameKey, bool leader,
            ManualLogSource logger)
        {
            // Prefers the "Skeleton" base and falls back to "Draugr"; the check below catches the
            // case where neither exists.
            var prefab = PrefabManager.Instance.GetPrefab("Skeleton") != null ? "Skeleton" : "Draugr";
            if (PrefabManager.Instance.GetPrefab(prefab) == null)
                return null;

            var creature = new CustomCreature(name, prefab, new CreatureConfig
            {
                Name = Tr.Token(nameKey),
                Faction = Character.Faction.Boss,
                Group = "BarbarosNomadas"
            });
            var go = creature.Prefab;
            if (go == null)
                return null;

            if (!MTFoundationPlugin.TryGetNpcHumanoidVisuals(out INpcHumanoidVisualService visuals)
                || !visuals.ApplyHumanBody(go))
            {
                logger?.LogWarning("[MT.Guild] Could not prepare the human body of " + name + ".");
                return null;
            }

            // The inherited drop list is emptied in place rather than replaced, so the base
            // creature's drop table no longer applies.
            var drop = go.GetComponent<CharacterDrop>();
            if (drop != null && drop.m_drops != null)
                drop.m_drops.Clear();

            var humanoid = go.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                // Leaders are sturdier than their troops.
                humanoid.m_name = Tr.Token(nameKey);
                // The faction set in the config stays Boss, but the boss flag itself is cleared.
                humanoid.m_boss = false;
                humanoid.m_health = leader ? 400f : 220f;

                // Copies both speeds from the Player prefab so raiders keep pace with players; if
                // that prefab or its Character component is absent, the base creature's speeds
                // stay.
                var player = PrefabManager.Instance.GetPrefab("Player")?.GetComponent<Character>();
                if (player != null)
                {
                    humanoid.m_speed = player.m_speed; humanoid.m_runSpeed = player.m_runSpeed;
                }

                // Empty the inherited loadout.
                humanoid.m_defaultItems = new GameObject[0];
                humanoid.m_randomWeapon = new GameObject[0];
                humanoid.m_randomArmor = new GameObject[0];
                humanoid.m_randomShield = new GameObject[0];
                humanoid.m_randomSets = new Humanoid.ItemSet[0];
            }

            var monster = go.GetComponent<MonsterAI>();
            if (monster != null)
                monster.m_attackPlayerObjects = false;

            GuildBanditCombat.Configure(monster);

            // Adds the brain only when the base does not already carry one, so a prefab never
            // holds two.
            var brain = go.GetComponent<GuildBandit>() ?? go.AddComponent<GuildBandit>();
            brain.IsLeader = leader;

            if (go.GetComponent<GuildBanditSquad>() == null)
                go.AddComponent<GuildBanditSquad>();

            CreatureManager.Instance.AddCreature(creature);
            return go;
        }

        #region Spawning


        /// <summary>
        /// Holds positions for the current tick only; it is cleared and refilled on each run, and
        /// the 16 only presizes it.
        /// </summary>
        private readonly List<Vector3> _players = new List<Vector3>(16);
        private float _next;

        private void Update()
        {
            // _next is pushed a minute ahead before the server and world checks, so a client or a
            // world that is not ready also waits a full minute before trying again.
            if (Time.time < _next) return;
            _next = Time.time + 60f;

            ZNet net = ZNet.instance;
            // Dates come from the shared world calendar.
            if (net == null || !net.IsServer() || ZNetScene.instance == null
                || WorldGenerator.instance == null
                || !MTFoundationPlugin.TryGetWorldCalendar(out IWorldCalendarService calendar))
            {
                return;
            }

            WorldDate date = calendar.CurrentDate;

            _players.Clear();
            if (Player.m_localPlayer != null)
                _players.Add(Player.m_localPlayer.transform.position);
            foreach (ZNetPeer peer in net.GetPeers())
            {
                if (peer != null)
                    _players.Add(peer.m_refPos);
            }

            for (int i = 0; i < _players.Count; i++)
            {
                // Picks a random heading at 70 to 140 units from the player; for example, a
                // heading of 90 degrees at distance 100 gives the player's position plus (100, 0,
                // 0).
                Vector3 around = _players[i] + Quaternion.Euler(0, Random.Range(0f, 360f), 0)
                    * Vector3.forward * Random.Range(70f, 140f);
                // The chance is per minute, so the rate reads as minutes a band is on your
                // doorstep.
                float chance = GuildBanditRules.ChancePerMinute(0.04f, date.Season, date.Day,
                    NearGuild(around));

                // Random.value lies in 0 to 1, so a chance of 0.04 lets about one roll in 25
                // through, and a chance of 1 or more always passes.
                if (Random.value > chance) continue;
                // The point can still sit within 70 units of a different player, and only one band
                // is allowed within 250 units of it.
                if (!FarFromPlayers(around) || BandNear(around)) continue;
                Create(around);
            }
        }


        private bool FarFromPlayers(Vector3 p)
        {
            // Distances are compared squared, so no square root is taken.
            float limitSq = 70f * 70f;
            for (int i = 0; i < _players.Count; i++)
            {
                if ((_players[i] - p).sqrMagnitude < limitSq)
                    return false;
            }
            return true;
        }


        private static bool BandNear(Vector3 p)
        {
            return AnyNear(p, 250f, c => c.GetComponent<GuildBandit>() != null);
        }


        private static bool NearGuild(Vector3 p)
        {
            return AnyNear(p, 220f, c => c.GetComponent<GuildGuardEquipment>() != null);
        }


        /// <summary>
        /// Gather overwrites the shared static list on every call. The distance is then tested
        /// again with a strict less-than against the squared radius, and null or dead characters
        /// are skipped.
        /// </summary>
        private static bool AnyNear(Vector3 p, float radius, System.Func<Character, bool> match)
        {
            float radiusSq = radius * radius;
            NpcNeighborhood.Gather(p, radius, AnyNearby);
            List<Character> nearby = AnyNearby;
            for (int i = 0; i < nearby.Count; i++)
            {
                Character c = nearby[i];
                if (c == null || c.IsDead())
                    continue;
                if ((c.transform.position - p).sqrMagnitude < radiusSq && match(c))
                    return true;
            }
            return false;
        }


        private static readonly List<Character> AnyNearby = new List<Character>();

        /// <summary>
        /// Returns the band size including the leader, or 0 when nothing spawns. For example, a
        /// size of 4 gives the leader plus members at ring slots 1 to 3, with roles 0 to 2 out of
        /// 3.
        /// </summary>
        internal static int Create(Vector3 p)
        {
            float power = GuildEncounterPower.Near(p);
            if (!BanditEncounterRules.CanSpawn(power))
                return 0;

            GameObject troop = ZNetScene.instance.GetPrefab(TroopPrefab);
            GameObject leader = ZNetScene.instance.GetPrefab(LeaderPrefab);
            // A negative rank means the biome hosts no bands.
            int rank = GuildBanditRules.BiomeRank((int)WorldGenerator.instance.GetBiome(p));
            if (troop == null || leader == null || rank < 0 || !Ground(ref p))
                return 0;

            // When Ground succeeds, p has already been lifted to the terrain height used here.
            GameObject head = Instantiate(leader, p, Quaternion.Euler(0, Random.Range(0f, 360f), 0));
            // Resolved once, not per member.
            ZNetView netView = head.GetComponent<ZNetView>();
            // The leader is set up with ZDOID.None as its head; members get the leader's id, or
            // None too if its net view is not valid.
            ZDOID headId = netView != null && netView.IsValid() ? netView.GetZDO().m_uid : ZDOID.None;
            GuildBandit.Setup(head, GuildBanditRules.LeaderRank(rank, Random.value),
                GuildBanditRules.Level(true, Random.value), ZDOID.None, power);

            int size = GuildBanditRules.BandSize(Random.value);
            for (int i = 1; i < size; i++)
            {
                // Members take the band's ring slots around the leader.
                GuildBanditRules.RingSpot(i, size, 2.2f, out float ox, out float oz);
                Vector3 spot = p + new Vector3(ox, 0, oz);
                // The result is not checked; if grounding fails, the spot keeps the leader's
                // height, since the ring offset has no vertical part.
                Ground(ref spot);
                GameObject member = Instantiate(troop, spot, Quaternion.identity);
                GuildBandit.Setup(member, GuildBanditRules.MemberRank(rank, Random.value),
                    GuildBanditRules.Level(false, Random.value), headId, power);
                member.GetComponent<GuildBanditSquad>()?.SetRole(
                    GuildBanditSquadRules.MemberRole(i - 1, size - 1));
            }

            Debug.Log("[MT.Guild] Barbarian band of " + size + " at " + p.ToString("0") + ".");
            return size;
        }


        /// <summary>
        /// Fails when the height is unknown or less than 1 unit above water level. For example,
        /// with water at 30, ground at 30.5 fails, and ground at 35 sets y to 35.2.
        /// </summary>
        internal static bool Ground(ref Vector3 p)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || !zones.GetGroundHeight(p, out float h)
                || h < zones.m_waterLevel + 1.0f)
            {
                return false;
            }

            p.y = h + 0.2f;
            return true;
        }


        #endregion
    }
}
