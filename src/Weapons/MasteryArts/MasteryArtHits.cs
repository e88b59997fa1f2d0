/*
 * Provides the area shapes that mastery forms use to strike enemies: a capsule-like line, a flat
 * cone and a flat radius. Each scans SwordQuery.All, skips characters that are not hostile to
 * e.Player, and calls e.HitWith once for each enemy inside the shape. Status turns a name into the
 * integer id that these hits carry.
 */
using System.Collections.Generic;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.WeaponArts;
using UnityEngine;

namespace PRIRONOR.Weapons.MasteryArts;

internal static class MasteryArtHits {
  /// <summary>
  /// GetStableHashCode gives the same value for the same name on every run, unlike
  /// string.GetHashCode, so ids match wherever they are computed.
  /// </summary>
  internal static int Status(string name) => StringExtensionMethods.GetStableHashCode(name);

  internal static void Line(WeaponArtExecution e, Vector3 a, Vector3 b, float width, float scale, int status = 0, float level = 0f) {
    // The squared length has a floor so the projection below never divides by zero when a equals
    // b.
    Vector3 ray = b - a; float rayDistance = Mathf.Max(ray.sqrMagnitude, 0.0001f);
    List<Character> enemies = SwordQuery.All;
    for (int index = 0; index < enemies.Count; index++) {
      Character enemy = enemies[index]; if (!WeaponArtExecution.Hostile(e.Player, enemy)) { continue; }
      Vector3 center = enemy.GetCenterPoint();
      // Projects the center onto segment a→b and clamps it to the ends. For a = (0,0,0), b =
      // (10,0,0) and center (4,0,3), t = 0.4, nearest = (4,0,0) and the distance is 3.
      Vector3 nearest = a + ray * Mathf.Clamp01(Vector3.Dot(center - a, ray) / rayDistance);
      float range = width + enemy.GetRadius();
      if ((center - nearest).sqrMagnitude <= range * range) {
        e.HitWith(enemy, nearest, ray.normalized, scale, false, status, level);
      }
    }
  }

  internal static void Cone(WeaponArtExecution e, Vector3 origin, Vector3 direction, float range,
      float degrees, float scale, bool unblockable = false, int status = 0, float level = 0f) {
    List<Character> enemies = SwordQuery.All;
    // The half-angle cosine is the cutoff for the dot product. Degrees = 60 gives cos 30° ≈ 0.866,
    // which assumes direction is a unit vector.
    float minimum = Mathf.Cos(degrees * 0.5f * Mathf.Deg2Rad);
    for (int index = 0; index < enemies.Count; index++) {
      Character enemy = enemies[index];
      if (!WeaponArtExecution.Hostile(e.Player, enemy)) { continue; }
      Vector3 offset = enemy.GetCenterPoint() - origin;
      Vector3 flat = new Vector3(offset.x, 0f, offset.z);
      float limit = range + enemy.GetRadius();
      // Enemies within 0.5 horizontally (squared 0.25) skip the angle test, so one standing on the
      // origin is still hit.
      if (flat.sqrMagnitude > limit * limit || Mathf.Abs(offset.y) > 2.5f ||
          flat.sqrMagnitude > 0.25f && Vector3.Dot(flat.normalized, direction) < minimum) {
        continue;
      }
      e.HitWith(enemy, enemy.GetCenterPoint(), flat.sqrMagnitude > 0.01f ? flat.normalized : direction,
        scale, unblockable, status, level);
    }
  }

  internal static void Radius(WeaponArtExecution e, Vector3 origin, float range,
      float scale, int status = 0, float level = 0f, HashSet<int> once = null) {
    List<Character> enemies = SwordQuery.All;
    for (int index = 0; index < enemies.Count; index++) {
      Character enemy = enemies[index];
      if (!WeaponArtExecution.Hostile(e.Player, enemy)) { continue; }
      Vector3 offset = enemy.transform.position - origin;
      Vector3 flat = new Vector3(offset.x, 0f, offset.z);
      float limit = range + enemy.GetRadius();
      if (flat.sqrMagnitude > limit * limit || Mathf.Abs(offset.y) > 2.5f) {
        continue;
      }
      // When once is passed, an enemy's instance ID is added on its first hit, so it is not hit
      // again by later calls that share the same set.
      if (once == null || once.Add(enemy.GetInstanceID())) {
        e.HitWith(enemy, enemy.GetCenterPoint(), flat.sqrMagnitude > 0.01f
          ? flat.normalized : e.Forward, scale, status: status, level: level);
      }
    }
  }
}
