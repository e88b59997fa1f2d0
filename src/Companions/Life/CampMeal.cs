/*
 * Runs a camp meal for each leader's group of companions, with its state kept in static maps
 * shared by all groups. Review is throttled to about once per 0.9 s per leader. Each review
 * refreshes the member list, checks for danger and decides whether the group is resting, then
 * steps a phase machine: a cook is chosen, the group waits, and then either the leader cooks or
 * the companion cooks and serves. When the leader has no lit fire, a fire pit and cooking station
 * are spawned and tagged in their ZDO. OnPieceAwake and Cycle remove tagged pieces that no live
 * group tracks.
 */
using System.Collections.Generic;
using PRIRONOR.Companions.Party;
using PRIRONOR.Companions.Runtime;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Companions.Life
{
    // Cocinero del grupo con una cadena de descanso explícita.
    internal sealed class CampMeal
    {
        /// <summary>
        /// ZDO bool key set on spawned fire pits and stations; FireNear ignores pieces carrying it
        /// and OnPieceAwake uses it to spot leftovers.
        /// </summary>
        internal const string TemporaryKey = "mt_fogata_npc";

        public CampMeal()
        {
            _members = new List<CompanionNpc>();
        }

        /// <summary>
        /// One state object per leader player ID, created on the first Review and dropped only by
        /// Shutdown.
        /// </summary>
        private static readonly Dictionary<long, CampMeal> Groups = new Dictionary<long, CampMeal>();
        /// <summary>
        /// ZDO ids of temporary pieces still held by a group; a tagged piece missing from this set
        /// is treated as an orphan.
        /// </summary>
        private static readonly HashSet<ZDOID> ActiveFires = new HashSet<ZDOID>();
        private static readonly List<ZNetView> Orphans = new List<ZNetView>();

        /// <summary>
        /// Shared non-alloc buffer for FireNear and GrillNear; colliders beyond the 64th in range
        /// are not seen.
        /// </summary>
        private static readonly Collider[] Near = new Collider[64];
        /// <summary>
        /// -1 means the ground layer mask has not been resolved yet.
        /// </summary>
        private static int _groundMask = -1;

        private readonly List<CompanionNpc> _members;
        private float _reviewed;
        private float _phaseUntil;
        /// <summary>
        /// -1 means no calm stretch is running; otherwise, the time the calm began.
        /// </summary>
        private float _calmSince = -1f;
        private float _restSince = -1f;
        /// <summary>
        /// Anchor for the leader's stillness test; it moves only when the leader has strayed 2 m or
        /// more from it.
        /// </summary>
        private Vector3 _leaderPos;
        private Vector3 _fire;
        private bool _relaxed;
        private bool _hasFire;
        private Phase _phase = Phase.None;
        private CompanionNpc _cook;
        private CookingStation _grill;
        private GameObject _tempFire;
        private GameObject _tempGrill;

        private const float DangerRadius = 30f;
        private const float FireRadius = 10f;
        private const float SittingLongEnough = 15f;
        private const float StillByFire = 10f;
        private const float WaitForLeader = 25f;
        private const float BuildFire = 5f;
        private const float CookSeconds = 20f;
        private const float Ring = 2.6f;
        private const float CalmSeconds = 8f;
        private static readonly List<Character> DangerNearby = new List<Character>();
        /// <summary>
        /// GrillBusy reads only these keys, so a station with more than eight slots has only its
        /// first eight checked.
        /// </summary>
        private static readonly string[] SlotKeys =
            { "slot0", "slot1", "slot2", "slot3", "slot4", "slot5", "slot6", "slot7" };

        /// <summary>
        /// False for leader ID 0 and for a leader who has never been reviewed.
        /// </summary>
        internal static bool Relaxed(long leaderId)
        {
            CampMeal m;
            return leaderId != 0 && Groups.TryGetValue(leaderId, out m) && m._relaxed;
        }

        /// <summary>
        /// Throttle example: calls at 10.0, 10.5 and 11.0 run Update at 10.0 and 11.0 only, because
        /// 11.0 − 10.0 ≥ 0.9.
        /// </summary>
        internal static void Review(Player leader, float now)
        {
            long id = leader.GetPlayerID();
            CampMeal m;
            if (!Groups.TryGetValue(id, out m)) Groups[id] = m = new CampMeal();
            if (now - m._reviewed < 0.9f) return;
            m._reviewed = now;
            m.Update(leader, id, now);
        }

        internal static bool TryGetSpot(CompanionNpc c, out Vector3 spot, out Vector3 look, out bool cooking)
        {
            spot = Vector3.zero;
            look = Vector3.zero;
            cooking = false;
            CampMeal m;
            // Spots exist only while the group is relaxed and has a fire, whether the leader's or
            // a temporary one.
            if (c == null || !Groups.TryGetValue(c.LeaderId, out m) || !m._relaxed || !m._hasFire)
                return false;
            look = m._fire;
            if (c == m._cook && m._phase == Phase.Cooking)
            {
                // Al horno: a un lado de la parrilla. Si todos se pusieran
                // alrededor de la hoguera, el cocinero se colaba entre ellos.
                Vector3 g = m._grill != null ? m._grill.transform.position : m._fire;
                Vector3 d = c.transform.position - g;
                d.y = 0f;
                // If the cook stands within 0.1 m of the grill horizontally, there is no direction
                // to use, so it falls back to world forward.
                spot = g + (d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward) * 1.2f;
                look = g;
                cooking = true;
                return true;
            }
            int i = m._members.IndexOf(c);
            // The ring has at least 3 slots and one more than the member count, and angle 0 is
            // never assigned. With 2 members, n = 3 and they sit at 120° and 240°, 2.6 m from the
            // fire.
            int n = Mathf.Max(3, m._members.Count + 1);
            // Companions outside the current member list get no spot.
            if (i < 0) return false;
            float a = (i + 1) * Mathf.PI * 2f / n;
            spot = m._fire + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Ring;
            return true;
        }

        private void Update(Player leader, long id, float t)
        {
            Members(id);
            Vector3 p = leader.transform.position;
            bool danger = Danger(p);
            // A fighting member counts as danger even when no enemy is near the leader.
            for (int i = 0; i < _members.Count && !danger; i++) if (_members[i].InFight(t)) danger = true;
            // Se comprueba antes de sentarse por completo; de lo contrario sentarse
            // disparaba una batalla ya en curso.
            _calmSince = danger ? -1f : _calmSince < 0f ? t : _calmSince;

            // Quieto pero de pie no es descanso: es el espacio entre dos pasos.
            bool still = (p - _leaderPos).sqrMagnitude < 4f;
            // Still means within 2 m of the anchor, so slow drift still counts as standing still.
            if (!still) _leaderPos = p;
            Fireplace fp = FireNear(p);
            bool sat = leader.IsSitting() || leader.InBed();
            // Standing still counts as rest only beside a leader's fire, not beside a temporary
            // fire.
            bool rest = sat || still && fp != null;
            _restSince = rest ? _restSince < 0f ? t : _restSince : -1f;
            // Example: with no danger since t = 0, a sitting leader starts resting at t = 15,
            // while a leader standing still by a fire starts at t = 10. The 8 s calm rule is
            // already met in both cases.
            bool resting = _calmSince >= 0f && t - _calmSince >= CalmSeconds &&
                           _restSince >= 0f && t - _restSince >= (sat ? SittingLongEnough : StillByFire);

            // The leader's fire wins over the temporary one, and only a station within 4 m of it
            // counts as its grill.
            if (fp != null) { _fire = fp.transform.position; _hasFire = true; _grill = GrillNear(_fire); }
            else if (_tempFire != null) { _fire = _tempFire.transform.position; _hasFire = true;
                _grill = _tempGrill != null ? _tempGrill.GetComponent<CookingStation>() : null; }
            else _hasFire = false;

            if (!resting)
            {
                _relaxed = false;
                // Served survives a short loss of rest so the same rest does not produce a second
                // meal.
                if (_phase != Phase.Served) _phase = Phase.None;
                _cook = null;
                if (_tempFire != null)
                {
                    float d = Vector3.Distance(p, _tempFire.transform.position);
                    // The temporary fire is put out if the leader is more than 25 m away, or more
                    // than 12 m away during danger.
                    if (d > WaitForLeader || (danger && d > FireRadius + 2f)) PutOut();
                }
                // Served clears only once the leader has stopped resting altogether.
                if (_phase == Phase.Served && !rest) _phase = Phase.None;
                return;
            }

            _relaxed = true;
            switch (_phase)
            {
                case Phase.None:
                    _cook = ChooseCook();
                    // With no member carrying meat, the phase stays None and a cook is chosen
                    // again on the next review.
                    if (_cook == null) break;
                    _phase = Phase.Waiting;
                    // The group waits 25 s at the leader's fire, giving the leader time to use the
                    // grill, and 5 s otherwise.
                    _phaseUntil = t + (fp != null ? WaitForLeader : BuildFire);
                    break;
                case Phase.Waiting:
                    // Si el líder usa la parrilla, le deja cocinar a él.
                    if (fp != null && _grill != null && GrillBusy(_grill)) { _phase = Phase.LeaderCooks; break; }
                    if (t < _phaseUntil) break;
                    // The cook may have spent or lost its meat while waiting; if so, the cycle
                    // restarts.
                    if (_cook == null || _cook.Meat <= 0) { _phase = Phase.None; break; }
                    // La hoguera del líder ata el cocinado a su base. Si la hay la usa, y si
                    // no hay, hace una suya al lado.
                    if (!_hasFire && !BuildTemporaryFire(leader)) { _phase = Phase.Served; break; }
                    _cook.Say(PRIRONOR.Companions.Localization.Tr.Get("life_cooking"));
                    _phase = Phase.Cooking;
                    _phaseUntil = t + CookSeconds;
                    break;
                case Phase.LeaderCooks:
                    // When the leader's grill empties, the meal counts as served without the
                    // companion cooking.
                    if (_grill == null || !GrillBusy(_grill)) _phase = Phase.Served;
                    break;
                case Phase.Cooking:
                    if (t < _phaseUntil) break;
                    Serve();
                    _phase = Phase.Served;
                    // A temporary fire then stays lit for 180 s after serving.
                    _phaseUntil = t + 180f;
                    break;
                case Phase.Served:
                    if (_tempFire != null && t > _phaseUntil) PutOut();
                    break;
            }
        }

        private void Members(long id)
        {
            _members.Clear();
            List<CompanionNpc> loaded = PartyRoster.Instance.Loaded;
            for (int i = 0; i < loaded.Count; i++)
            {
                CompanionNpc c = loaded[i];
                // Only living companions owned locally, following, and led by this leader are
                // counted.
                if (c == null || c.Body == null || c.Body.IsDead() || !c.IsOwner || !c.Following || c.LeaderId != id)
                    continue;
                _members.Add(c);
            }
        }

        private CompanionNpc ChooseCook()
        {
            CompanionNpc best = null;
            for (int i = 0; i < _members.Count; i++)
            {
                CompanionNpc c = _members[i];
                if (c.Meat <= 0) continue;
                // The hungriest member that has meat cooks; on a tie the first one in the roster
                // wins.
                if (best == null || c.Hunger > best.Hunger) best = c;
            }
            return best;
        }

        private static bool Danger(Vector3 p)
        {
            // With no local player, the enemy filter is skipped and any other non-peaceful
            // creature counts as danger.
            Player player = Player.m_localPlayer;
            NpcNeighborhood.Gather(p, DangerRadius, DangerNearby);
            List<Character> all = DangerNearby;
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.IsDead() || c is Player || c.IsTamed()) continue;
                if (c.m_faction == Character.Faction.Players) continue;
                // 900 is DangerRadius squared, so only creatures within 30 m count.
                if ((c.transform.position - p).sqrMagnitude > 900f) continue;
                // Un venado cruzando cerca no es un enemigo — y a los compañeros les
                // cortaba de raíz el cocinado y el encargo de cazar.
                if (Prey.IsPeaceful(c)) continue;
                if (player != null && !BaseAI.IsEnemy(player, c)) continue;
                return true;
            }
            return false;
        }

        private static Fireplace FireNear(Vector3 p)
        {
            int n = Physics.OverlapSphereNonAlloc(p, FireRadius, Near);
            Fireplace best = null;
            float bd = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                // Las hogueras temporales del grupo no cuentan como hoguera del líder.
                Fireplace f = Near[i] != null ? Near[i].GetComponentInParent<Fireplace>() : null;
                // The nearest lit, non-temporary fireplace within 10 m is kept.
                if (f == null || !f.IsBurning() || IsTemporary(f.GetComponent<ZNetView>())) continue;
                float d = (f.transform.position - p).sqrMagnitude;
                if (d < bd) { bd = d; best = f; }
            }
            return best;
        }

        private static CookingStation GrillNear(Vector3 p)
        {
            // Returns the first station found within 4 m, not the nearest one.
            int n = Physics.OverlapSphereNonAlloc(p, 4f, Near);
            for (int i = 0; i < n; i++)
            {
                CookingStation s = Near[i] != null ? Near[i].GetComponentInParent<CookingStation>() : null;
                if (s != null) return s;
            }
            return null;
        }

        private static bool GrillBusy(CookingStation s)
        {
            ZNetView n = s.GetComponent<ZNetView>();
            // Anything placed in a slot shows up as a non-empty slot string in the ZDO.
            if (n == null || !n.IsValid() || s.m_slots == null) return false;
            int lim = Mathf.Min(s.m_slots.Length, SlotKeys.Length);
            for (int i = 0; i < lim; i++)
                if (!string.IsNullOrEmpty(n.GetZDO().GetString(SlotKeys[i], ""))) return true;
            return false;
        }

        private bool BuildTemporaryFire(Player leader)
        {
            Vector3 p = leader.transform.position;
            Vector3 d = _cook.transform.position - p;
            d.y = 0f;
            d = d.sqrMagnitude > 0.01f ? d.normalized : leader.transform.forward;
            // The spot is 3 m from the leader toward the cook; the ray starts 3 m up and reaches 6
            // m down, so the ground must lie within 3 m of the leader's height.
            Vector3 sky = p + d * 3f + Vector3.up * 3f;
            if (_groundMask < 0) _groundMask = LayerMask.GetMask("terrain", "static_solid", "Default");
            RaycastHit hit;
            if (!Physics.Raycast(sky, Vector3.down, out hit, 6f, _groundMask)) return false;
            // Spots less than 0.3 m above sea level are rejected.
            if (ZoneSystem.instance != null && hit.point.y < ZoneSystem.instance.m_waterLevel + 0.3f) return false;

            ZNetScene zs = ZNetScene.instance;
            GameObject firePrefab = zs != null ? zs.GetPrefab("fire_pit") : null;
            GameObject grillPrefab = zs != null ? zs.GetPrefab("piece_cookingstation") : null;
            // The grill is optional; without the fire prefab, nothing is spawned.
            if (firePrefab == null) return false;

            Quaternion rot = Quaternion.identity;
            _tempFire = MarkTemporary(Object.Instantiate(firePrefab, hit.point, rot));
            if (grillPrefab != null)
                _tempGrill = MarkTemporary(Object.Instantiate(grillPrefab, hit.point, Quaternion.LookRotation(-d)));
            _fire = hit.point;
            _hasFire = true;
            return true;
        }

        private void PutOut()
        {
            DestroyNetworked(_tempFire);
            DestroyNetworked(_tempGrill);
            // Nulls are cleared so later reviews see no temporary fire; both destroy calls accept
            // null.
            _tempFire = _tempGrill = null;
        }

        private void Serve()
        {
            if (_cook == null) return;
            // One meat is spent per meal, however many members eat.
            _cook.SpendMeat();
            for (int i = 0; i < _members.Count; i++)
                if (Vector3.Distance(_members[i].transform.position, _fire) < FireRadius + 2f)
                    _members[i].Eat(HungerRules.MealHeal);
            ZNetScene zs = ZNetScene.instance;
            if (zs == null) return;
            GameObject prefab = zs.GetPrefab("CookedDeerMeat") ?? zs.GetPrefab("CookedMeat");
            if (prefab == null) return;
            Vector3 pos = _fire + _cook.transform.right * 0.9f + Vector3.up * 0.4f;
            ItemDrop drop = Object.Instantiate(prefab, pos, Quaternion.identity).GetComponent<ItemDrop>();
            // Auto-pickup is turned off so the meat stays on the ground until someone takes it on
            // purpose.
            if (drop != null) drop.m_autoPickup = false;
            ZSyncAnimation anim = _cook.Body.GetComponent<ZSyncAnimation>();
            if (anim != null) anim.SetTrigger("emote_comehere");
            _cook.Say(PRIRONOR.Companions.Localization.Tr.Get("life_invite",
                drop != null ? PRIRONOR.Companions.Localization.Tr.Localize(drop.m_itemData.m_shared.m_name) : prefab.name));
        }

        // ------------------------------------------------------------ runs ajenos

        private static GameObject MarkTemporary(GameObject go)
        {
            // Untagged and untracked when the network view is missing or invalid.
            ZNetView v = go != null ? go.GetComponent<ZNetView>() : null;
            if (v != null && v.IsValid())
            {
                v.GetZDO().Set(TemporaryKey, true);
                ActiveFires.Add(v.GetZDO().m_uid);
            }
            return go;
        }

        private static void DestroyNetworked(GameObject go)
        {
            if (go == null) return;
            ZNetView v = go.GetComponent<ZNetView>();
            if (v != null && v.IsValid())
            {
                // The piece leaves ActiveFires first; ownership is claimed before the networked
                // destroy.
                ActiveFires.Remove(v.GetZDO().m_uid);
                if (!v.IsOwner()) v.ClaimOwnership();
                v.Destroy();
            }
            else Object.Destroy(go);
        }

        private static bool IsTemporary(ZNetView v)
        {
            return v != null && v.IsValid() && v.GetZDO().GetBool(TemporaryKey, false);
        }

        // Cada objeto cargado pasa por aquí. La señal viaja con el ZDO.
        internal static void OnPieceAwake(ZNetView v)
        {
            // Tagged pieces that no live group tracks, such as ones left from an earlier session,
            // are queued for Cycle.
            if (IsTemporary(v) && !ActiveFires.Contains(v.GetZDO().m_uid)) Orphans.Add(v);
        }

        // Libera lo marcado que sigue en pie sin dueño. Si nadie lo retira, el mundo
        // queda permanentemente ocupado por fuegos que ningún compañero recuerda.
        internal static void Cycle()
        {
            for (int i = Orphans.Count - 1; i >= 0; i--)
            {
                ZNetView v = Orphans[i];
                // Each entry is dequeued even when it is not destroyed, so a piece owned elsewhere
                // is not retried unless it wakes again.
                Orphans.RemoveAt(i);
                if (v != null && v.IsValid() && v.IsOwner() && !ActiveFires.Contains(v.GetZDO().m_uid))
                    v.Destroy();
            }
        }

        internal static void Shutdown()
        {
            // Every group's temporary pieces are removed before the maps are emptied.
            foreach (KeyValuePair<long, CampMeal> kv in Groups) kv.Value.PutOut();
            Groups.Clear();
            Orphans.Clear();
            ActiveFires.Clear();
        }

        private enum Phase { None, Waiting, LeaderCooks, Cooking, Served }
    }
}
