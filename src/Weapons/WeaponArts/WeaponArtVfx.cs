/*
 * Spawns one-shot effects. Each helper creates a new GameObject at the given point, adds a single
 * procedural component and initialises it from the arguments. Only Smoke schedules its own
 * destruction here; the other objects' lifetimes are left to their components.
 */
using PRIRONOR.Weapons.Techniques.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.WeaponArts;

internal static class WeaponArtVfx {
    internal static void Fan(Vector3 origin, Vector3 dir, float reach, int count, Color color, float width = 1f) {
        var root = new GameObject("MT_WindFan") { transform = { position = origin } };
        root.AddComponent<ProceduralWindFan>().Init(origin, dir, reach, count, color);
    }
    internal static void Wave(Vector3 origin, Vector3 dir, Color color, float scale = 1f) {
        var root = new GameObject("MT_Shockwave") { transform = { position = origin } };
        root.AddComponent<ProceduralShockwave>().Init(origin, dir, color, scale, 0.4f);
    }
    internal static void Beam(Vector3 start, Vector3 end, Color color) {
        var root = new GameObject("MT_Beam") { transform = { position = start } };
        root.AddComponent<ProceduralBeam>().Init(start, end, color, 0.15f, 0.45f, 0.35f);
    }
    internal static void Curls(Vector3 center, Vector3 dir, int count, Color color, float reach) {
        var root = new GameObject("MT_WindCurls") { transform = { position = center } };
        root.AddComponent<ProceduralWindCurls>().Init(center, dir, count, color, reach);
    }
    internal static void Spin(Vector3 center, float radius, int count, float dir, Color color, float width) {
        var root = new GameObject("MT_RotatingWind") { transform = { position = center } };
        root.AddComponent<ProceduralRotatingWind>().Init(center, radius, count, dir, color, width);
    }
    internal static void Smoke(Vector3 position, float radius, float duration) {
        var root = new GameObject("MT_WeaponArtSmoke") { transform = { position = position } };
        // Smoke uses six wind curls in a fixed grey colour, with radius passed as the reach.
        root.AddComponent<ProceduralWindCurls>().Init(position, Vector3.up, 6, new Color(0.55f,0.55f,0.65f,0.8f), radius);
        // Destroyed 0.2 s after the given duration; ShadowForm's 0.6 gives 0.8 s.
        UnityEngine.Object.Destroy(root, duration + 0.2f);
    }
}
