/*
 * Every 30 s, on the hearth's owner when that peer is the server, this takes one snapshot of the
 * ZDOs in the sectors around the hearth's zone. That snapshot serves two jobs: replanting the
 * carrot and turnip slots of VillageLayoutRules, and raising tamed, flagged boars at the pen.
 * Per-plot empty-since days and the day of the last raised boar are stored on the hearth's ZDO, so
 * they persist with the hearth. Each decision uses the day index WorldDay derives from game time;
 * this class reads state, spawns objects and writes state back.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Villages.World
{
    // The hearth's farm keeper. Every 30 s, on the owning server, it replants bare crop plots of the camp
    // layout and raises tamed boars in the pen up to the cap. The decisions live in VillageFarmRules.
    internal sealed class VillageFarm : MonoBehaviour
    {
        /// <summary>
        /// Set true on each boar this class spawns; only boars carrying it are counted, so wild
        /// boars nearby never fill the pen.
        /// </summary>
        internal const string LivestockKey = "mt_village_livestock_v1";
        /// <summary>
        /// World day of the last boar raised, or -1 when none has been raised yet.
        /// </summary>
        private const string LastRaisedKey = "mt_village_livestock_day_v1";
        /// <summary>
        /// Followed by the layout index, so index 24 gives mt_village_plot_v1_24; the stored value
        /// is the day the plot was first seen bare, or -1.
        /// </summary>
        private const string PlotKeyPrefix = "mt_village_plot_v1_";
        private const string AnimalPrefab = "Boar";
        private static readonly SimulationDistance NeighbourZones = new SimulationDistance(1, 0, true);
        /// <summary>
        /// Snapshot refilled at the start of each Tick and shared by TendPlots and TendPen, which
        /// must run after it is filled.
        /// </summary>
        private readonly List<ZDO> _nearby = new List<ZDO>(256);
        private ZNetView _view;
        private string[] _plotKeys;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
        }

        private void Start()
        {
            _plotKeys = new string[VillageLayoutRules.Count];
            for (int i = 0; i < _plotKeys.Length; i++)
            {
                // Built once so the per-tick loop allocates no strings; there is one key per
                // layout index, though only crop slots use theirs.
                _plotKeys[i] = PlotKeyPrefix + i;
            }

            // First tend 30 s after Start, then every 30 s.
            InvokeRepeating(nameof(Tick), 30f, 30f);
        }

        private void OnDisable()
        {
            CancelInvoke(nameof(Tick));
        }

        private void Tick()
        {
            // Only the server that owns the hearth tends it, so two peers never both replant or
            // raise animals.
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null || ZDOMan.instance == null || ZoneSystem.instance == null)
            {
                return;
            }

            // Computed once so both jobs in a tick judge the same day.
            long today = WorldDay();
            _nearby.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(transform.position), NeighbourZones, _nearby, null);

            TendPlots(today);
            TendPen(today);
        }

        private void TendPlots(long today)
        {
            ZDO hearthZdo = _view.GetZDO();
            // Only the hearth's yaw is used, so layout offsets stay level even if the hearth is
            // tilted.
            Quaternion camp = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            for (int i = 0; i < VillageLayoutRules.Count; i++)
            {
                VillagePiecePlacement placement;
                if (!VillageLayoutRules.TryGetPlacement(i, out placement)
                    || (placement.Kind != VillagePieceKind.Carrot && placement.Kind != VillagePieceKind.Turnip))
                {
                    continue;
                }

                string prefab = VillageLayoutRules.PrefabFor(placement.Kind);
                GameObject prefabObject = ZNetScene.instance.GetPrefab(prefab);
                if (prefabObject == null)
                {
                    continue;
                }

                // Example: slot (8, -11) at yaw 0 lands at hearth + (8, 0, -11); at yaw 90 it
                // lands at hearth + (-11, 0, -8).
                Vector3 spot = transform.position + (camp * new Vector3(placement.X, 0f, placement.Z));
                // Any ZDO of the crop's prefab within 0.8 m horizontally counts as the plot
                // growing.
                bool growing = HasPrefabNear(prefabObject.name.GetStableHashCode(), spot, 0.8f);
                long observed = hearthZdo.GetLong(_plotKeys[i], -1L);
                // Trace: a bare plot on day 10 with -1 stored gives 10; day 11 keeps 10; day 12
                // sets replant and gives -1; the next tick sees the crop and keeps -1.
                long updated = VillageFarmRules.NextPlotState(growing, observed, today, out bool replant);
                if (replant)
                {
                    SpawnPiece(prefabObject, spot, camp);
                }

                // Writes only on change, so a steady plot costs no ZDO update each tick.
                if (updated != observed)
                {
                    hearthZdo.Set(_plotKeys[i], updated);
                }
            }
        }

        private void TendPen(long today)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(AnimalPrefab);
            if (prefab == null)
            {
                return;
            }

            int hash = prefab.name.GetStableHashCode();
            int count = 0;
            Vector3 spot = PenCenter();
            for (int i = 0; i < _nearby.Count; i++)
            {
                ZDO zdo = _nearby[i];
                // Counts every flagged boar in the scanned sectors, wherever it stands, not only
                // those inside the pen.
                if (zdo != null && zdo.GetPrefab() == hash && zdo.GetBool(LivestockKey, false))
                {
                    count++;
                }
            }

            ZDO pinZdo = _view.GetZDO();
            // Example: one boar, last raised on day 3, today day 8: 8 - 3 = 5 reaches the five-day
            // interval, so one more is raised.
            if (!VillageFarmRules.ShouldRaiseAnimal(count, pinZdo.GetLong(LastRaisedKey, -1L), today))
            {
                return;
            }

            // Stamped before spawning, so a failed spawn still waits the full interval.
            pinZdo.Set(LastRaisedKey, today);
            Vector3 position = spot;
            float ground;
            if (ZoneSystem.instance.GetGroundHeight(position, out ground))
            {
                position.y = ground;
            }

            // Random facing; without a ground height the boar keeps the pen centre's hearth-level
            // y.
            GameObject animal = Object.Instantiate(prefab, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            ZNetView animalView = animal != null ? animal.GetComponent<ZNetView>() : null;
            if (animalView == null || !animalView.IsValid())
            {
                return;
            }

            // Flagged and tamed only when the new object has a valid network view; otherwise it
            // stays unflagged and is never counted.
            animalView.GetZDO().Set(LivestockKey, true);
            Character character = animal.GetComponent<Character>();
            if (character != null)
            {
                character.SetTamed(true);
            }
        }

        private Vector3 PenCenter()
        {
            Quaternion camp = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            // Pen centre (2, 11) turned by the hearth's yaw, the same way the plot spots are.
            return transform.position + (camp * new Vector3(VillageLayoutRules.PenCenterX, 0f, VillageLayoutRules.PenCenterZ));
        }

        private bool HasPrefabNear(int prefabHash, Vector3 spot, float radius)
        {
            float radiusSq = radius * radius;
            for (int i = 0; i < _nearby.Count; i++)
            {
                ZDO zdo = _nearby[i];
                if (zdo == null || zdo.GetPrefab() != prefabHash)
                {
                    continue;
                }

                // Only x and z are compared, so height differences on slopes do not hide a crop.
                Vector3 offset = zdo.GetPosition() - spot;
                if (((offset.x * offset.x) + (offset.z * offset.z)) <= radiusSq)
                {
                    return true;
                }
            }

            return false;
        }

        // Today's world day, straight from game time.
        private static long WorldDay()
        {
            // Without a network instance the game time is 0, giving day 0.
            double gameTime = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
            float dayLength = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;
            // A NaN or implausibly small day length falls back to the default, so the day index stays finite.
            if (float.IsNaN(dayLength) || dayLength < 1f)
            {
                dayLength = 1800f;
            }

            // Example: 5400 s at 1800 s per day gives day 3; a negative time clamps to day 0.
            return (long)System.Math.Floor(System.Math.Max(0d, gameTime) / dayLength);
        }

        private void SpawnPiece(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            float ground;
            // Without a ground height the spot keeps the hearth's own y.
            if (ZoneSystem.instance.GetGroundHeight(position, out ground))
            {
                position.y = ground;
            }

            ZNetScene.instance.SpawnObject(position, rotation, prefab);
        }
    }
}
