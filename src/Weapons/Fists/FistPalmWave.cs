/*
 * Draws short-lived air-wave effects for fist attacks as a spherical cap mesh tinted with a
 * per-instance copy of a shared ghost material. Play shows an expanding cone with leaf and dust
 * debris. Travel moves a bubble forward and records it by owner so that Land can remove it on
 * impact. Burst shows a brief wave at a hit point. Each instance ages in Update and destroys
 * itself when its duration ends, leaving the flying list and destroying its material copy.
 */
using System.Collections.Generic;
using UnityEngine;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Presentation;

namespace PRIRONOR.Weapons.Fists
{
    internal sealed class FistPalmWave : MonoBehaviour
    {
        private const float Duration = 0.5f;
        private const float YawSpread = 70f;
        private const float Rings = 10f, Sectors = 28f;
        private static Material _template;
        private static Mesh _cap;
        private static bool _tried;
        /// <summary>
        /// Travelling bubbles still alive, kept so Land can find them by owner.
        /// </summary>
        private static readonly List<FistPalmWave> Flying = new List<FistPalmWave>();
        private Material _material;
        private Vector3 _origin, _direction;
        /// <summary>
        /// _duration defaults to Duration. Travel and Burst override it.
        /// </summary>
        private float _range, _age, _duration = Duration;
        private bool _travel;
        private ZDOID _owner;

        /// <summary>
        /// The material lookup runs once. _tried stays set even if the lookup fails, so Available
        /// then stays false without retrying.
        /// </summary>
        internal static bool Available
        {
            get { if (!_tried) { _tried = true; _template = SharedVfxBundle.Material("MT_WindWall", "mt_ghost"); } return _template != null; }
        }

        internal static void Play(Vector3 origin, Vector3 direction, float range)
        {
            if (!Available || !SwordPresentationConfig.SlashEffects) return;
            if (_cap == null) _cap = BuildCap();
            // The wave is flattened to the horizontal. A near-vertical direction falls back to
            // world forward.
            direction.y = 0f; if (direction.sqrMagnitude < 0.001f) direction = Vector3.forward;
            GameObject holder = new GameObject("MT_FistPalmWave");
            holder.AddComponent<MeshFilter>().sharedMesh = _cap;
            MeshRenderer renderer = holder.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            FistPalmWave wave = holder.AddComponent<FistPalmWave>();
            // Each wave gets its own material copy so tinting one leaves the others unchanged.
            // OnDestroy destroys this copy.
            wave._material = SwordVisualResources.Counted(new Material(_template)); renderer.sharedMaterial = wave._material;
            wave._origin = origin; wave._direction = direction.normalized; wave._range = Mathf.Max(1f, range); wave.Place(0f);
            Debris(origin, wave._direction, wave._range);
        }

        internal static void Travel(ZDOID owner, Vector3 origin, Vector3 direction, float range, float speed)
        {
            if (!Available || !SwordPresentationConfig.SlashEffects) return;
            if (_cap == null) _cap = BuildCap();
            // Unlike Play, this keeps the vertical part of the direction.
            if (direction.sqrMagnitude < 0.001f) direction = Vector3.forward;
            GameObject holder = new GameObject("MT_FistAirBubble");
            holder.AddComponent<MeshFilter>().sharedMesh = _cap;
            MeshRenderer renderer = holder.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            FistPalmWave wave = holder.AddComponent<FistPalmWave>();
            wave._material = SwordVisualResources.Counted(new Material(_template)); renderer.sharedMaterial = wave._material;
            wave._origin = origin; wave._direction = direction.normalized; wave._range = Mathf.Max(1f, range);
            // Duration is the travel time, with a floor of 0.15 s, and speeds below 1 count as 1.
            // Range 12 at speed 24 gives 0.5 s. Range 0.5 is raised to 1, which at speed 40 gives
            // 0.025 s, so 0.15 s is used.
            wave._duration = Mathf.Max(0.15f, wave._range / Mathf.Max(1f, speed)); wave._travel = true; wave._owner = owner;
            Flying.Add(wave); wave.Place(0f);
        }

        internal static void Land(ZDOID owner, Vector3 point, Vector3 direction)
        {
            // Walks backwards so RemoveAt keeps the remaining indices valid. Destroyed entries
            // compare equal to null and are dropped. Matching bubbles leave the list in OnDestroy,
            // which Unity runs after this loop.
            for (int i = Flying.Count - 1; i >= 0; i--)
            {
                if (Flying[i] == null) { Flying.RemoveAt(i); continue; }
                if (Flying[i]._owner == owner) Destroy(Flying[i].gameObject);
            }
            // The burst runs even when no bubble matched or effects are unavailable.
            AirWarp.Burst(point - direction.normalized * 0.4f, direction, 2.5f, 0.3f, 75f, 1f);
        }

        internal static void Burst(Vector3 point, Vector3 direction)
        {
            if (!Available || !SwordPresentationConfig.SlashEffects) return;
            if (_cap == null) _cap = BuildCap();
            GameObject holder = new GameObject("MT_FistAirBurst");
            holder.AddComponent<MeshFilter>().sharedMesh = _cap;
            MeshRenderer renderer = holder.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            FistPalmWave wave = holder.AddComponent<FistPalmWave>();
            wave._material = SwordVisualResources.Counted(new Material(_template)); renderer.sharedMaterial = wave._material;
            direction.y = 0f;
            // The wave starts 0.6 m before the hit point along the flattened direction, or along
            // world forward if that direction is near zero.
            wave._origin = point - (direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward) * 0.6f;
            wave._direction = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
            wave._range = 2.5f; wave._duration = 0.35f; wave.Place(0f);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // t is the fraction of the lifetime used. The object is destroyed once t reaches 1.
            float t = _age / _duration;
            if (t >= 1f) { Destroy(gameObject); return; }
            Place(t);
        }

        private void Place(float t)
        {
            if (_travel)
            {
                // In travel mode the bubble moves linearly over the full range. Its scale grows
                // from 0.7 to 1.3 during the first third, and it fades in over the first 5% and
                // out over the last 20%.
                transform.SetPositionAndRotation(_origin + _direction * (_range * t), Quaternion.LookRotation(_direction));
                float scale = Mathf.Lerp(0.7f, 1.3f, Mathf.Clamp01(t * 3f));
                transform.localScale = new Vector3(scale, scale, scale * 0.9f);
                GhostSilhouette.SetTint(_material, new Color(0.92f, 0.97f, 1f, Mathf.Clamp01(t / 0.05f) * (1f - Mathf.Clamp01((t - 0.8f) / 0.2f)) * 0.9f)); return;
            }
            float inverse = 1f - t;
            // Ease-out curve, so the front moves fast and then slows. At t 0.5 the front is 0.75,
            // so with range 6 the distance is 0.8 + 5.2 × 0.75 = 4.7.
            float front = 1f - inverse * inverse;
            float distance = Mathf.Lerp(0.8f, _range, front);
            // The cap is centred 35% of the distance ahead and scaled by that distance, so it
            // widens as it advances.
            transform.SetPositionAndRotation(_origin + _direction * (distance * 0.35f), Quaternion.LookRotation(_direction));
            transform.localScale = new Vector3(distance, distance * 0.75f, distance * 0.6f);
            // Alpha rises over the first 8% of the lifetime and falls from 45% to zero at the end.
            Color color = new Color(0.92f, 0.97f, 1f, Mathf.Clamp01(t / 0.08f) * (1f - Mathf.Clamp01((t - 0.45f) / 0.55f)) * 0.9f);
            GhostSilhouette.SetTint(_material, color);
        }

        /// <summary>
        /// Emits 12 leaves and 30 dust particles fanned up to 70° either side of forward, with
        /// speeds scaled by range. Dust starts 0.9 m below the origin with sideways jitter. The
        /// holder is destroyed after 2.4 s.
        /// </summary>
        private static void Debris(Vector3 origin, Vector3 forward, float range)
        {
            GameObject holder = new GameObject("MT_FistPalmDebris");
            ParticleSystem leaves = PRIRONOR.Weapons.Presentation.SwordBowWind.Leaves(holder.transform, 16);
            ParticleSystem dust = SwordVisualResources.Particles(holder.transform, new Color(0.55f, 0.45f, 0.32f, 0.55f), 0.9f, 0.55f, 40, -0.05f);
            Vector3 side = Vector3.Cross(Vector3.up, forward); Vector3 look = origin - Vector3.up * 0.9f;
            for (int i = 0; i < 12; i++)
            {
                Vector3 direction = Quaternion.AngleAxis(Random.Range(-70f, YawSpread), Vector3.up) * forward;
                SwordVisualResources.Emit(leaves, origin + direction * Random.Range(0.6f, 1.6f) + Vector3.up * Random.Range(-0.6f, 0.9f),
                    direction * Random.Range(range * 1.2f, range * 2.4f) + Vector3.up * Random.Range(0.5f, 2.5f), 1);
            }
            for (int i = 0; i < 30; i++)
            {
                Vector3 direction = Quaternion.AngleAxis(Random.Range(-70f, YawSpread), Vector3.up) * forward;
                SwordVisualResources.Emit(dust, look + direction * Random.Range(0.8f, 2f) + side * Random.Range(-0.3f, 0.3f),
                    direction * Random.Range(range * 0.8f, range * 1.6f) + Vector3.up * Random.Range(0.2f, 1f), 1);
            }
            Destroy(holder, 2.4f);
        }

        private static Mesh BuildCap()
        {
            // Builds a cap on the unit sphere around +Z, from the pole out to 70°, with normals
            // equal to positions. It has 11 rings of 29 vertices, and the last column repeats the
            // first so UVs run from 0 to 1 across the seam.
            int rings = (int)Rings, sectors = (int)Sectors;
            Vector3[] vertices = new Vector3[(rings + 1) * (sectors + 1)], normals = new Vector3[vertices.Length];
            Vector2[] uv = new Vector2[vertices.Length];
            int[] triangles = new int[rings * sectors * 6];
            const float openingAngle = 70f * Mathf.Deg2Rad;
            for (int r = 0; r <= rings; r++)
            {
                for (int s = 0; s <= sectors; s++)
                {
                    float ringFraction = r / (float)rings, sectorFraction = s / (float)sectors;
                    float angle = ringFraction * openingAngle, yaw = sectorFraction * Mathf.PI * 2f;
                    Vector3 v = new Vector3(Mathf.Sin(angle) * Mathf.Cos(yaw), Mathf.Sin(angle) * Mathf.Sin(yaw), Mathf.Cos(angle));
                    int i = r * (sectors + 1) + s; vertices[i] = v; normals[i] = v; uv[i] = new Vector2(sectorFraction, ringFraction);
                }
            }
            int t = 0;
            // Each ring-sector quad becomes two triangles, giving 10 × 28 × 6 = 1680 indices.
            for (int r = 0; r < rings; r++) for (int s = 0; s < sectors; s++) { int a = r * (sectors + 1) + s, b = a + sectors + 1; triangles[t++] = a; triangles[t++] = b; triangles[t++] = a + 1; triangles[t++] = a + 1; triangles[t++] = b; triangles[t++] = b + 1; }
            Mesh mesh = new Mesh { name = "MT_FistPalmCap", vertices = vertices, normals = normals, uv = uv, triangles = triangles }; mesh.RecalculateBounds(); return mesh;
        }

        /// <summary>
        /// The shared cap mesh and template material are kept. Only this instance's copy is
        /// destroyed.
        /// </summary>
        private void OnDestroy() { Flying.Remove(this); if (_material != null) UnityEngine.Object.Destroy(_material); }
    }
}
