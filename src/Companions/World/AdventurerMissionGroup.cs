/*
 * Coordinates a band of unhired adventurer NPCs that share a group number stored in their
 * networked ZDOs. Every five seconds the ZDO owner refreshes the list of same-group members within
 * 80 m and lets each member eat once per camp. If no leader is in range, the member with the
 * lowest ZDO id takes command. Only the leader runs the phase machine: it asks
 * AdventurerGroupRules for the next phase, sets up or breaks camp or picks a destination,
 * re-anchors members in a ring around that point and copies the phase into each member's ZDO. A
 * hired adventurer leaves by clearing its own group number.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Companions.World
{
    /// <summary>
    /// Keeps chosen adventurers travelling as one named mission group.
    /// </summary>
    public sealed class AdventurerMissionGroup : MonoBehaviour
    {
        /// <summary>
        /// ZDO key under which the leader stores the id of the fire pit it spawned, so BreakCamp
        /// can find and destroy it.
        /// </summary>
        private const string FireKey = "mt_grupo_fogata";
        /// <summary>
        /// Seconds between Update passes; Awake delays the first pass by a random 1 to 5 seconds,
        /// which spreads members' passes apart.
        /// </summary>
        private const float Every = 5f;
        /// <summary>
        /// Radius for gathering members, and also the exact squared-distance filter applied in
        /// Members.
        /// </summary>
        private const float GroupRadius = 80f;
        /// <summary>
        /// Radius scanned around the anchor for fighting, and the search radius ChooseVillage gets
        /// when Decide checks for a village near the destination.
        /// </summary>
        private const float EnemyRadius = 30f;
        /// <summary>
        /// Fraction of maximum health restored by the single camp meal.
        /// </summary>
        private const float MealHeal = 0.25f;

        private ZNetView _view;
        private Character _self;
        private ZSyncAnimation _animation;
        private float _next;
        /// <summary>
        /// A negative value means no meal time has been rolled for the current camp yet.
        /// </summary>
        private float _eatAt = -1f;
        /// <summary>
        /// Time of the last fight seen by Decide or of the last phase change; Decide passes
        /// Time.time minus this as the calm duration.
        /// </summary>
        private float _calmSince;
        private bool _ate;
        /// <summary>
        /// Rebuilt each pass by Members, then read by leader election, fight checks, anchoring and
        /// phase broadcasting.
        /// </summary>
        private readonly List<AdventurerMissionGroup> _members = new List<AdventurerMissionGroup>(4);
        /// <summary>
        /// Anchors the leader has left by trail, oldest first, capped at MemberCount entries;
        /// Visited makes ChooseVillage skip any location within 30 m of one.
        /// </summary>
        private readonly List<Vector3> _visited = new List<Vector3>(4);

        /// <summary>
        /// Scratch buffers shared by every instance; each is refilled by NpcNeighborhood.Gather
        /// right before it is read.
        /// </summary>
        private static readonly List<Character> MembersNearby = new List<Character>();
        private static readonly List<Character> FightingNearby = new List<Character>();

        /// <summary>
        /// Names are hashed once with GetStableHashCode, so every peer computes the same int key
        /// for the same name.
        /// </summary>
        internal static readonly int LeaderKey = "mt_grupo_lider".GetStableHashCode();
        private static readonly int PhaseKey = "mt_grupo_fase".GetStableHashCode();
        private static readonly int DestinationKey = "mt_grupo_destino".GetStableHashCode();

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _self = GetComponent<Character>();
            _animation = GetComponent<ZSyncAnimation>();
            _next = Time.time + UnityEngine.Random.Range(1f, 5f);
            _calmSince = Time.time;
        }

        /// <summary>
        /// Null when the view is missing or invalid, so the properties below fall back to 0, false
        /// or the current position.
        /// </summary>
        private ZDO Zdo => _view != null && _view.IsValid() ? _view.GetZDO() : null;
        private int Group => Zdo?.GetInt(AdventurerMissionGroups.GroupKey) ?? 0;
        private bool IsLeader => Zdo?.GetBool(LeaderKey) ?? false;
        private int Phase => Zdo?.GetInt(PhaseKey) ?? 0;
        /// <summary>
        /// An adventurer counts as hired when its companion leader key holds a non-zero id.
        /// </summary>
        private bool Hired => (Zdo?.GetLong(Runtime.CompanionKeys.Leader) ?? 0) != 0;

        private Vector3 AnchorPoint
        {
            get
            {
                return Zdo?.GetVec3(Runtime.CompanionKeys.Anchor, transform.position) ?? transform.position;
            }
        }

        /// <summary>
        /// Static so it can be evaluated from a bare ZDO. Distance is horizontal only: position
        /// (10,5,0) and anchor (13,0,4) give 5. The group number, hired flag, phase and that
        /// distance then go to AdventurerGroupRules.
        /// </summary>
        internal static bool RequiresTravel(ZDO zdo, Vector3 position)
        {
            if (zdo == null) return false;
            Vector3 anchor = zdo.GetVec3(Runtime.CompanionKeys.Anchor, position);
            float distance = new Vector2(position.x - anchor.x, position.z - anchor.z).magnitude;
            return AdventurerGroupRules.RequiresTravel(
                zdo.GetInt(AdventurerMissionGroups.GroupKey),
                zdo.GetLong(Runtime.CompanionKeys.Leader) != 0,
                zdo.GetInt(PhaseKey, 0),
                distance);
        }

        /// <summary>
        /// AnchorAll calls this once per member with a ring offset; both the point and the Anchored
        /// flag are written.
        /// </summary>
        internal static void Anchor(ZDO zdo, Vector3 point)
        {
            if (zdo == null) return;
            zdo.Set(Runtime.CompanionKeys.Anchor, point);
            zdo.Set(Runtime.CompanionKeys.Anchored, true);
        }

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + Every;
            // Only the ZDO owner writes group state; peers holding a copy skip the pass.
            if (_self == null || _self.IsDead() || Zdo == null || !_view.IsOwner()) return;
            int group = Group;
            if (group == 0) return;
            if (Hired)
            {
                // With the group number cleared, later passes stop at the group check, and other
                // members' Members calls no longer collect this adventurer.
                Zdo.Set(AdventurerMissionGroups.GroupKey, 0);
                return;
            }

            // The member list is refreshed before HasLeader, TakeCommand and Decide read it.
            Members(group);
            Eat();
            if (!IsLeader)
            {
                // A follower tries to promote itself only when no leader is in range; TakeCommand
                // then settles it by id.
                if (!HasLeader()) TakeCommand();
                return;
            }
            Decide();
        }

        /// <summary>
        /// Gather's results are filtered again by exact squared distance (80 squared is 6400) and
        /// by live, same-group, unhired state.
        /// </summary>
        private void Members(int group)
        {
            _members.Clear();
            NpcNeighborhood.Gather(transform.position, GroupRadius, MembersNearby);
            for (int i = 0; i < MembersNearby.Count; i++)
            {
                Character character = MembersNearby[i];
                if (character == null || character.IsDead()) continue;
                if ((character.transform.position - transform.position).sqrMagnitude > GroupRadius * GroupRadius) continue;
                AdventurerMissionGroup member = character.GetComponent<AdventurerMissionGroup>();
                if (member != null && member.Group == group && !member.Hired) _members.Add(member);
            }
        }

        private bool HasLeader()
        {
            for (int i = 0; i < _members.Count; i++)
                if (_members[i].IsLeader) return true;
            return false;
        }

        /// <summary>
        /// Deterministic election: any member with a smaller UserID, or an equal UserID and a
        /// smaller ID, makes this one back off, so the lowest id in range sets LeaderKey. An equal
        /// id, such as its own, does not block it.
        /// </summary>
        private void TakeCommand()
        {
            ZDOID mine = Zdo.m_uid;
            for (int i = 0; i < _members.Count; i++)
            {
                ZDOID other = _members[i].Zdo.m_uid;
                if (other.UserID < mine.UserID || (other.UserID == mine.UserID && other.ID < mine.ID)) return;
            }
            Zdo.Set(LeaderKey, true);
        }

        private void Eat()
        {
            // Outside camp the meal state resets, so the next camp rolls a fresh meal time.
            if (Phase != (int)AdventurerGroupPhase.Camp)
            {
                _ate = false;
                _eatAt = -1f;
                return;
            }
            if (_ate) return;
            if (_eatAt < 0f)
            {
                // The first camp pass schedules the meal 10 to 35 seconds later, so members eat at
                // different moments.
                _eatAt = Time.time + UnityEngine.Random.Range(10f, 35f);
                return;
            }
            if (Time.time < _eatAt) return;

            // Set before healing so the meal happens only once per camp.
            _ate = true;
            if (_animation != null) _animation.SetTrigger("eat");
            _self.Heal(_self.GetMaxHealth() * MealHeal);
        }

        /// <summary>
        /// Leader only. Calm time restarts whenever a member has a target or an enemy is near the
        /// anchor. Arrival means horizontal distance to the destination is under ArrivalDistance.
        /// These values, a village check near the destination and night go to NextPhase. Nothing
        /// changes unless the phase does.
        /// </summary>
        private void Decide()
        {
            ZDO zdo = Zdo;
            int phase = Phase;
            Vector3 destination = zdo.GetVec3(DestinationKey, AnchorPoint);
            if (Fighting(AnchorPoint)) _calmSince = Time.time;
            float calm = Time.time - _calmSince;

            bool arrived = new Vector2(transform.position.x - destination.x, transform.position.z - destination.z).magnitude < AdventurerGroupRules.ArrivalDistance;
            Vector3 village;
            bool hasVillage = ChooseVillage(destination, 0f, EnemyRadius, out village);
            int next = AdventurerGroupRules.NextPhase(phase, calm, arrived, hasVillage, EnvMan.IsNight());
            if (next == phase) return;

            // Leaving camp clears Resting and removes the fire, whatever the next phase is.
            if (phase == (int)AdventurerGroupPhase.Camp) BreakCamp();
            if (next == (int)AdventurerGroupPhase.Trail)
            {
                if (_visited.Count >= AdventurerGroupRules.MemberCount) _visited.RemoveAt(0);
                // The anchor being left is recorded before the next destination is chosen, so
                // ChooseVillage skips it.
                _visited.Add(AnchorPoint);
                destination = NextDestination();
                zdo.Set(DestinationKey, destination);
                AnchorAll(destination);
            }
            else if (next == (int)AdventurerGroupPhase.Camp)
            {
                MakeCamp();
            }
            else
            {
                // Any other phase re-anchors members around the current destination.
                AnchorAll(destination);
            }

            // A phase change restarts the calm timer.
            _calmSince = Time.time;
            // Every member in range receives the new phase, and then the leader's own ZDO does.
            for (int i = 0; i < _members.Count; i++)
                _members[i].Zdo?.Set(PhaseKey, next);
            zdo.Set(PhaseKey, next);
        }

        private void MakeCamp()
        {
            // The camp sits 2 m in front of the leader. A fire pit is spawned only when ground is
            // found more than 0.3 m above water level.
            Vector3 point = transform.position + transform.forward * 2f;
            GameObject fire = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fire_pit") : null;
            if (fire != null && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out float ground) && ground > ZoneSystem.instance.m_waterLevel + 0.3f)
            {
                point.y = ground;
                ZNetView view = UnityEngine.Object.Instantiate(fire, point, Quaternion.identity).GetComponent<ZNetView>();
                if (view != null && view.IsValid()) Zdo.Set(FireKey, view.GetZDO().m_uid);
            }
            // Members are anchored around the camp point and set resting even when no fire was
            // placed.
            AnchorAll(point);
            for (int i = 0; i < _members.Count; i++) _members[i].Zdo?.Set(Runtime.CompanionKeys.Resting, true);
        }

        /// <summary>
        /// The fire is taken over first when another peer owns it, then destroyed. FireKey is
        /// cleared even if the fire was not found.
        /// </summary>
        private void BreakCamp()
        {
            for (int i = 0; i < _members.Count; i++) _members[i].Zdo?.Set(Runtime.CompanionKeys.Resting, false);
            ZDOID fire = Zdo.GetZDOID(FireKey);
            GameObject instance = !fire.IsNone() && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(fire) : null;
            ZNetView view = instance != null ? instance.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid())
            {
                if (!view.IsOwner()) view.ClaimOwnership();
                view.Destroy();
            }
            Zdo.Set(FireKey, ZDOID.None);
        }

        /// <summary>
        /// A fight is a member with a target creature, or a live, non-player enemy of this
        /// adventurer within 30 m of the point.
        /// </summary>
        private bool Fighting(Vector3 point)
        {
            for (int i = 0; i < _members.Count; i++)
            {
                MonsterAI ai = _members[i].GetComponent<MonsterAI>();
                if (ai != null && ai.GetTargetCreature() != null) return true;
            }
            NpcNeighborhood.Gather(point, EnemyRadius, FightingNearby);
            for (int i = 0; i < FightingNearby.Count; i++)
            {
                Character enemy = FightingNearby[i];
                if (enemy != null && !enemy.IsDead() && !(enemy is Player) && BaseAI.IsEnemy(_self, enemy)
                    && (enemy.transform.position - point).sqrMagnitude < EnemyRadius * EnemyRadius) return true;
            }
            return false;
        }

        /// <summary>
        /// Picks the nearest location whose prefab name matches Places, between min and max
        /// horizontal metres and not near a visited point. With min 40 and max 400, matches at 50 m
        /// and 120 m give the 50 m one. On a tie the first one found stays. Otherwise village stays
        /// at from.
        /// </summary>
        private bool ChooseVillage(Vector3 from, float min, float max, out Vector3 village)
        {
            village = from;
            if (ZoneSystem.instance == null) return false;
            float best = float.MaxValue;
            // Enumerate without the property's defensive ToList copy (this runs every five seconds).
            foreach (ZoneSystem.LocationInstance location in ZoneSystem.instance.m_locationInstances.Values)
            {
                if (location.m_location == null || !AdventurerGroupRules.Matches(location.m_location.m_prefabName, AdventurerGroupRules.Places)) continue;
                float distance = new Vector2(location.m_position.x - from.x, location.m_position.z - from.z).magnitude;
                if (distance < min || distance > max || distance >= best || Visited(location.m_position)) continue;
                best = distance;
                village = location.m_position;
            }
            return best < float.MaxValue;
        }

        /// <summary>
        /// 900 is 30 m squared.
        /// </summary>
        private bool Visited(Vector3 p)
        {
            for (int i = 0; i < _visited.Count; i++)
                if ((_visited[i] - p).sqrMagnitude < 900f) return true;
            return false;
        }

        /// <summary>
        /// Prefers a village 40 to 400 m away. Otherwise it tries up to eight random points 60 to
        /// 120 m away in any direction, rejecting ocean biome and ground below water level plus 1.5
        /// m, and finally stays put.
        /// </summary>
        private Vector3 NextDestination()
        {
            if (ChooseVillage(transform.position, 40f, 400f, out Vector3 village)) return village;
            for (int i = 0; i < 8; i++)
            {
                Vector3 point = transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(60f, 120f);
                // Without the world systems the search stops and the current position is returned.
                if (WorldGenerator.instance == null || ZoneSystem.instance == null) break;
                if (WorldGenerator.instance.GetBiome(point.x, point.z, 0.02f, true) == Heightmap.Biome.Ocean) continue;
                float ground = WorldGenerator.instance.GetHeight(point.x, point.z);
                if (ground < ZoneSystem.instance.m_waterLevel + 1.5f) continue;
                point.y = ground;
                return point;
            }
            return transform.position;
        }

        /// <summary>
        /// Each member gets the point plus the Ring offset for its index out of the member count,
        /// so members do not share one anchor.
        /// </summary>
        private void AnchorAll(Vector3 point)
        {
            for (int i = 0; i < _members.Count; i++)
            {
                AdventurerGroupRules.Ring(i, _members.Count, out float x, out float z);
                Anchor(_members[i].Zdo, point + new Vector3(x, 0f, z));
            }
        }
    }
}
