/*
 * Decides whether a world point sits inside a standing fortress built from marked walls, and feeds
 * that answer into the game's bed exposure and cover checks. Mark stamps a wall's network data
 * with its fortress center and side. Inside scans nearby piece colliders, groups marked walls by
 * shared center and builds a bitmask of present sides for each center. InsideCached puts a
 * short-lived 16-entry ring cache in front of Inside for the cover queries, while the bed patch
 * calls Inside directly. Every query reuses the same static buffer, set and lists, which are
 * cleared at the start of each call.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.WorldParity
{
    internal static class WorldFortressShelter
    {
        /// <summary>
        /// Ring cache of recent Inside answers: slot i holds a queried point, the Time.time it was
        /// computed and the result, and _cacheNext picks the slot to overwrite next.
        /// </summary>
        private static readonly Vector3[] CachePoint = new Vector3[16];
        private static readonly float[] CacheTime = new float[16];
        private static readonly bool[] CacheInside = new bool[16];
        private const string CenterKey = "mt_fort_centro";
        private const string SideKey = "mt_fort_lado";
        /// <summary>
        /// InnerRadius plus 5 sets the overlap sphere radius used in Inside, 7.96 units.
        /// </summary>
        private const float InnerRadius = 2.96f;
        /// <summary>
        /// Centers closer than 0.5 units count as one fortress; FindCenter compares squared
        /// distance against 0.25.
        /// </summary>
        private const float MergeCenters = 0.5f;
        private const int CacheSize = 16;
        private const float CacheSeconds = 1f;
        private const float CacheDistance = 1f;
        /// <summary>
        /// Holds at most 256 colliders per query; OverlapSphereNonAlloc does not report hits beyond
        /// that.
        /// </summary>
        private static readonly Collider[] Buffer = new Collider[256];
        /// <summary>
        /// Filters out repeat colliders that share one ZNetView, so each wall adds its side only
        /// once per query.
        /// </summary>
        private static readonly HashSet<ZNetView> Seen = new HashSet<ZNetView>();
        private static readonly List<Vector3> Centers = new List<Vector3>();
        private static readonly List<int> Sides = new List<int>();
        /// <summary>
        /// -1 means the layer mask has not been built yet; Inside builds it on first use.
        /// </summary>
        private static int _mask = -1;
        private static int _cacheNext;

        /// <summary>
        /// Sides outside 0..5 and walls without network data are ignored. The side is stored plus
        /// one so that the default 0 returned for unmarked pieces reads as no side; for example,
        /// side 0 is stored as 1.
        /// </summary>
        internal static void Mark(GameObject wall, Vector3 center, int side)
        {
            if (wall == null || side < 0 || side > 5)
            {
                return;
            }
            ZDO zdo = wall.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null)
            {
                return;
            }
            zdo.Set(CenterKey, center);
            zdo.Set(SideKey, side + 1);
        }

        /// <summary>
        /// Returns true as soon as one center's accumulated side mask passes FortressStanding. A
        /// wall only counts when the point, taken relative to the wall's stored center, passes
        /// InsideFortressRing.
        /// </summary>
        internal static bool Inside(Vector3 point)
        {
            if (_mask < 0)
            {
                _mask = LayerMask.GetMask("piece", "piece_nonsolid");
            }
            int count = Physics.OverlapSphereNonAlloc(
                point,
                InnerRadius + 5f,
                Buffer,
                _mask,
                QueryTriggerInteraction.Collide);
            Seen.Clear();
            Centers.Clear();
            Sides.Clear();
            bool result = false;
            // The loop exits on the first standing fortress and leaves later colliders unread.
            for (int i = 0; i < count && !result; i++)
            {
                ZNetView view = Buffer[i] != null
                    ? Buffer[i].GetComponentInParent<ZNetView>()
                    : null;
                if (view == null || !view.IsValid() || !Seen.Add(view))
                {
                    continue;
                }
                ZDO zdo = view.GetZDO();
                // Undoes Mark's plus one, so unmarked pieces give -1 and are skipped.
                int side = zdo.GetInt(SideKey, 0) - 1;
                if (side < 0)
                {
                    continue;
                }
                Vector3 center = zdo.GetVec3(CenterKey, Vector3.zero);
                Vector3 local = point - center;
                if (!PRIRONOR.Magic.Definitions.MagicSideEffectRules.InsideFortressRing(local.x, local.y, local.z))
                {
                    continue;
                }
                int found = FindCenter(center);
                if (found < 0)
                {
                    Centers.Add(center);
                    Sides.Add(0);
                    found = Centers.Count - 1;
                }
                // Each side sets its own bit: side 3 sets 1 << 3 = 8, so a center with sides 0, 1
                // and 3 holds mask 11.
                Sides[found] |= 1 << side;
                result = PRIRONOR.Magic.Definitions.MagicSideEffectRules.FortressStanding(Sides[found]);
            }
            // Clearing here keeps the set from holding ZNetView references between calls.
            Seen.Clear();
            return result;
        }

        private static int FindCenter(Vector3 c)
        {
            for (int i = 0; i < Centers.Count; i++)
            {
                if ((Centers[i] - c).sqrMagnitude < MergeCenters * MergeCenters)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Reuses an answer younger than 1 second for any point within 1 unit of a cached point.
        /// Entries stamped with time 0, including slots never written, never count as hits. A miss
        /// calls Inside and overwrites slots in turn; after slot 15 is written, the next miss
        /// writes slot 0.
        /// </summary>
        internal static bool InsideCached(Vector3 point)
        {
            float now = Time.time;
            for (int i = 0; i < CacheSize; i++)
            {
                if (now - CacheTime[i] < CacheSeconds && CacheTime[i] > 0f &&
                    (CachePoint[i] - point).sqrMagnitude < CacheDistance *
                        CacheDistance)
                {
                    return CacheInside[i];
                }
            }
            bool result = Inside(point);
            CachePoint[_cacheNext] = point;
            CacheTime[_cacheNext] = now;
            CacheInside[_cacheNext] = result;
            _cacheNext = (_cacheNext + 1) % CacheSize;
            return result;
        }
    }

    [HarmonyPatch(typeof(Bed), "CheckExposure")]
    internal static class WorldFortressBedPatch
    {
        /// <summary>
        /// When the bed is inside a fortress, this forces CheckExposure's result to true and skips
        /// the original. Otherwise, and on any exception, the original check runs unchanged.
        /// </summary>
        private static bool Prefix(Bed __instance, ref bool __result)
        {
            try
            {
                if (__instance == null || !WorldFortressShelter.Inside(
                        __instance.transform.position))
                {
                    return true;
                }
                __result = true;
                return false;
            }
            catch (System.Exception)
            {
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Cover), nameof(Cover.GetCoverForPoint))]
    internal static class WorldFortressCoverPatch
    {
        private static void Postfix(
            Vector3 startPos,
            ref float coverPercentage,
            ref bool underRoof)
        {
            // A point already under a roof with at least 80% cover is left alone, and no shelter
            // lookup is made for it.
            if (underRoof && coverPercentage >= 0.8f)
            {
                return;
            }
            if (!WorldFortressShelter.InsideCached(startPos))
            {
                return;
            }
            // Inside a fortress the point reports full cover and a roof.
            coverPercentage = 1f;
            underRoof = true;
        }
    }

    [HarmonyPatch(typeof(Cover), nameof(Cover.IsUnderRoof))]
    internal static class WorldFortressRoofPatch
    {
        /// <summary>
        /// Only turns a false answer into true; when the result is already true, no shelter lookup
        /// is made.
        /// </summary>
        private static void Postfix(Vector3 startPos, ref bool __result)
        {
            if (!__result && WorldFortressShelter.InsideCached(startPos))
            {
                __result = true;
            }
        }
    }
}
