/*
 * Creates up to six standing spots on a ship's deck and caches them per ship. Spots measures the
 * hull from its solid colliders and lays out points in three rows of two along it. It drops each
 * point onto the ship's own deck with a downward ray and parents a new child object there, so the
 * spot moves with the ship. Prune runs first on each call and forgets destroyed ships.
 */
namespace PRIRONOR.Companions.Life
{
    using System.Collections.Generic;
    using UnityEngine;

    internal static class ShipDeck
    {
        private const int Max = 6;
        private static readonly Dictionary<Ship, List<Transform>> ByShip = new Dictionary<Ship, List<Transform>>();
        private static readonly RaycastHit[] Hits = new RaycastHit[16];
        private static readonly List<Ship> Dead = new List<Ship>();

        /// <summary>
        /// Returns the cached list itself. A ship's spots are built only once, so points whose ray
        /// found no deck stay absent on later calls.
        /// </summary>
        internal static List<Transform> Spots(Ship ship)
        {
            Prune();
            if (ByShip.TryGetValue(ship, out List<Transform> found))
            {
                return found;
            }

            List<Transform> spots = new List<Transform>(Max);
            ByShip[ship] = spots;

            Bounds hull = Hull(ship);
            float along = Mathf.Max(1f, hull.size.z * 0.6f);

            for (int i = 0; i < Max; i++)
            {
                // Integer i / 2 picks the row: for i = 0 to 5, z is -along/2, -along/2, 0, 0,
                // +along/2, +along/2. x alternates sides of the center at 20% of the width, at
                // most 0.6.
                float z = (i / 2) / 2f * along - along / 2f;
                float x = (i % 2 == 0 ? -1f : 1f) * Mathf.Min(0.6f, hull.size.x * 0.2f);

                Vector3 start = ship.transform.TransformPoint(hull.center + new Vector3(x, hull.extents.y + 2f, z));
                if (!Floor(ship, start, out Vector3 point))
                {
                    continue;
                }

                GameObject go = new GameObject("MT_Deck_" + i);
                go.transform.SetParent(ship.transform, false);
                go.transform.position = point + Vector3.up * 0.05f;
                go.transform.rotation = Quaternion.LookRotation(ship.transform.forward, Vector3.up);
                spots.Add(go.transform);
            }

            return spots;
        }

        private static Bounds Hull(Ship ship)
        {
            // The center is converted to ship-local space while the size comes from world bounds;
            // with no solid collider the result is a unit box at the local origin.
            Bounds bounds = new Bounds(Vector3.zero, Vector3.one);
            bool first = true;

            Collider[] cols = ship.GetComponentsInChildren<Collider>();
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] == null || cols[i].isTrigger)
                {
                    continue;
                }

                Bounds b = new Bounds(
                    ship.transform.InverseTransformPoint(cols[i].bounds.center),
                    cols[i].bounds.size);

                if (first)
                {
                    bounds = b;
                    first = false;
                }
                else
                {
                    bounds.Encapsulate(b);
                }
            }

            return bounds;
        }

        /// <summary>A point on this ship's own deck below <paramref name="from"/>. Never another ship's.</summary>
        private static bool Floor(Ship ship, Vector3 from, out Vector3 point)
        {
            point = Vector3.zero;
            // At most 16 hits fit the buffer. Triggers are ignored, hits on any other ship are
            // skipped, and the nearest remaining hit wins.
            int n = Physics.RaycastNonAlloc(from, Vector3.down, Hits, 6f, ~0, QueryTriggerInteraction.Ignore);

            float nearest = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                RaycastHit hit = Hits[i];
                if (hit.collider == null)
                {
                    continue;
                }

                if (hit.collider.GetComponentInParent<Ship>() != ship)
                {
                    continue;
                }

                if (hit.distance >= nearest)
                {
                    continue;
                }

                nearest = hit.distance;
                point = hit.point;
            }

            return nearest < float.MaxValue;
        }

        private static void Prune()
        {
            Dead.Clear();
            // Unity's overloaded equality makes a destroyed ship compare equal to null. Keys are
            // gathered first because the dictionary cannot change while it is enumerated.
            foreach (KeyValuePair<Ship, List<Transform>> kv in ByShip)
            {
                if (kv.Key == null)
                {
                    Dead.Add(kv.Key);
                }
            }

            for (int i = 0; i < Dead.Count; i++)
            {
                ByShip.Remove(Dead[i]);
            }
        }
    }
}
