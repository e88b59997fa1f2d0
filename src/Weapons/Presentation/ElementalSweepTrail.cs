/*
 * Draws a ribbon along the path an actor's blade actually travels, from a pool of six dynamic
 * meshes. Play picks a ribbon (the actor's running one, then a free one, then the oldest), resets
 * it and takes a first sample. While the ribbon is capturing, LateUpdate adds a hand-to-blade
 * sample each frame and rebuilds the mesh from all samples. When capture ends, the ribbon stays
 * where it is, ages and fades over FadeSeconds, and then Stop hides it. Each ribbon reuses fixed
 * arrays and its own Mesh.
 */
using System;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    /// <summary>
    /// Records the sword's actual path as a ribbon. The ribbon stays behind
    /// until the slash has passed, then fades out.
    /// </summary>
    internal sealed class ElementalSweepTrail : MonoBehaviour
    {
        /// <summary>
        /// Sample capacity per ribbon; when it is full, Sample halves the density instead of
        /// dropping the oldest points.
        /// </summary>
        private const int MaxSamples = 64;
        private const int Pool = 6;
        /// <summary>
        /// Upper bound on capture time, whatever the actor's attack state.
        /// </summary>
        private const float MaxCapture = 1.2f;
        private const float FadeSeconds = 0.38f;
        /// <summary>
        /// New samples whose outer point is closer than 5 cm to the last one are skipped, so a
        /// blade held still does not fill the buffer.
        /// </summary>
        private const float MinStep = 0.05f;

        private static readonly int FadeId = Shader.PropertyToID("_Fade");
        private static readonly int WindId = Shader.PropertyToID("_Wind");
        private static readonly int SeedId = Shader.PropertyToID("_Seed");
        private static readonly int ShapeId = Shader.PropertyToID("_Shape");
        private static readonly int AgeId = Shader.PropertyToID("_Age");

        private readonly Ribbon[] _ribbons = new Ribbon[Pool];
        /// <summary>
        /// The single pool; Play returns false only while this is null.
        /// </summary>
        private static ElementalSweepTrail _current;

        internal static void Initialize(Transform parent)
        {
            // Repeat calls keep the existing pool, and no pool is built when GUIManager reports a
            // headless instance.
            if (_current != null || GUIManager.IsHeadless()) return;
            Material source = AnimeWaterRibbon.SlashTemplate();
            if (source == null) return;
            GameObject host = new("MT_ElementalSweepPool");
            host.transform.SetParent(parent, false);
            _current = host.AddComponent<ElementalSweepTrail>();
            for (int i = 0; i < Pool; i++)
            {
                Ribbon ribbon = new()
                {
                    Root = new GameObject("MT_ElementalSweep"),
                    Mesh = new Mesh { name = "MT_ElementalSweep" }
                };
                // Marked dynamic because the mesh is rewritten every frame while capturing.
                ribbon.Mesh.MarkDynamic();
                ribbon.Root.transform.SetParent(host.transform, false);
                ribbon.Root.AddComponent<MeshFilter>().sharedMesh = ribbon.Mesh;
                ribbon.Renderer = ribbon.Root.AddComponent<MeshRenderer>();
                ribbon.Renderer.sharedMaterial = source;
                ribbon.Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ribbon.Renderer.receiveShadows = false;
                ribbon.Root.SetActive(false);
                _current._ribbons[i] = ribbon;
            }
        }

        /// <summary>
        /// Returns true whenever the pool exists, even when it draws nothing because the actor is
        /// null or effects are off; ElementalSlashView relies on this to choose its fallback
        /// crescent.
        /// </summary>
        internal static bool Play(Humanoid actor, int kind)
        {
            if (_current == null || actor == null || !SwordPresentationConfig.SlashEffects) return _current != null;
            Ribbon chosen = null;
            for (int i = 0; i < Pool; i++)
            {
                Ribbon ribbon = _current._ribbons[i];
                // An active ribbon for the same actor is preferred over a free one and restarted,
                // so repeated sweeps by one actor reuse a single ribbon.
                if (ribbon.Active && ribbon.Actor == actor) { chosen = ribbon; break; }
                if (chosen == null && !ribbon.Active) chosen = ribbon;
            }
            // Every ribbon is busy with other actors, so the one with the earliest Started is
            // taken over.
            if (chosen == null)
            {
                chosen = _current._ribbons[0];
                for (int i = 1; i < Pool; i++)
                    if (_current._ribbons[i].Started < chosen.Started)
                        chosen = _current._ribbons[i];
            }
            chosen.Actor = actor;
            chosen.Count = 0;
            chosen.Started = Time.time;
            chosen.Active = true;
            chosen.Capturing = true;
            // Clearing drops the previous sweep's geometry, which would otherwise show until the
            // next Rebuild.
            chosen.Mesh.Clear();
            // Kinds 4 and 5 map to 3 and 4 and other kinds pass through unchanged; unlike
            // ElementalSlashView, 3 stays 3.
            chosen.Properties.SetFloat(WindId, kind >= 4 ? kind - 1 : kind);
            chosen.Properties.SetFloat(SeedId, UnityEngine.Random.value * 64f);
            chosen.Properties.SetFloat(ShapeId, 2f);
            chosen.Properties.SetFloat(AgeId, 0f);
            // The ribbon is fully visible while capturing; Fade only drops after release.
            chosen.Properties.SetFloat(FadeId, 1f);
            chosen.Renderer.SetPropertyBlock(chosen.Properties);
            chosen.Root.SetActive(true);
            // A single sample draws nothing yet, because Rebuild needs at least two.
            Sample(chosen);
            return true;
        }

        /// <summary>
        /// Adds one pair of points: the inner point lies 30% of the way from hand to blade, and the
        /// outer point 0.35 units beyond the blade point.
        /// </summary>
        private static void Sample(Ribbon r)
        {
            Vector3 hand = r.Actor.GetCenterPoint();
            // use the actual hand-to-blade vector; half a metre behind the
            // hand is the knucks/belt, not the sword's arc
            Vector3 blade = WeaponArtLooks.BladePoint(
                r.Actor, hand + r.Actor.transform.forward * 1.6f);
            Vector3 along = blade - hand;
            // Hand-to-blade vectors shorter than 0.2 units are ignored.
            if (along.sqrMagnitude < 0.04f) return;
            Vector3 outer = blade + along.normalized * 0.35f;
            if (r.Count > 0 && (outer - r.Outer[r.Count - 1]).sqrMagnitude < MinStep * MinStep) return;
            // When the buffer is full, sample 0 is kept, slots 1–31 take every second sample
            // (2–62), and the newest (63) moves to slot 32. Count becomes 33, so the ribbon keeps
            // its start and latest point at half density.
            if (r.Count == MaxSamples)
            {
                for (int i = 1; i < MaxSamples / 2; i++) { r.Inner[i] = r.Inner[i * 2]; r.Outer[i] = r.Outer[i * 2]; }
                r.Inner[MaxSamples / 2] = r.Inner[MaxSamples - 1]; r.Outer[MaxSamples / 2] = r.Outer[MaxSamples - 1]; r.Count = MaxSamples / 2 + 1;
            }
            r.Inner[r.Count] = hand + along * 0.3f;
            r.Outer[r.Count] = outer;
            r.Count++;
        }

        /// <summary>
        /// Turns n samples into 2n vertices and n - 1 quads, with u spread evenly along the samples
        /// from 0 to 1.
        /// </summary>
        private static void Rebuild(Ribbon r)
        {
            int n = r.Count;
            if (n < 2) return;
            for (int i = 0; i < n; i++)
            {
                float u = i / (float)(n - 1);
                r.Vertices[i * 2] = r.Inner[i];
                r.Vertices[i * 2 + 1] = r.Outer[i];
                r.Uv[i * 2] = new Vector2(u, 0f);
                r.Uv[i * 2 + 1] = new Vector2(u, 1f);
            }
            for (int i = 0; i < n - 1; i++)
            {
                int b = i * 2, t = i * 6;
                r.Indices[t] = b; r.Indices[t + 1] = b + 1; r.Indices[t + 2] = b + 2;
                r.Indices[t + 3] = b + 1; r.Indices[t + 4] = b + 3; r.Indices[t + 5] = b + 2;
            }
            // Clearing first removes the old triangles, which after a halving in Sample would
            // point past the shorter vertex list.
            r.Mesh.Clear();
            // Only the filled part of the preallocated arrays is uploaded, so nothing is
            // reallocated per frame.
            r.Mesh.SetVertices(r.Vertices, 0, n * 2);
            r.Mesh.SetUVs(0, r.Uv, 0, n * 2);
            r.Mesh.SetTriangles(r.Indices, 0, (n - 1) * 6, 0, true, 0);
            r.Mesh.RecalculateBounds();
        }

        // LateUpdate: the hand bone is final by now, so the ribbon is
        // geometrically one frame behind the blade instead of a whole
        // frame-and-physics-tick behind it.
        private void LateUpdate()
        {
            for (int index = 0; index < Pool; index++)
            {
                Ribbon r = _ribbons[index];
                if (!r.Active) continue;
                // A missing or dead actor, or effects switched off, ends the ribbon at once.
                if (r.Actor == null || r.Actor.IsDead() || !SwordPresentationConfig.SlashEffects) { Stop(r); continue; }
                if (r.Capturing)
                {
                    // When IsOwner is true, capture lasts while InAttack holds, plus a 0.15 s
                    // grace at the start; for other actors it runs a fixed 0.8 s.
                    bool still = r.Actor.IsOwner() ? r.Actor.InAttack() || Time.time - r.Started < 0.15f : Time.time - r.Started < 0.8f;
                    // MaxCapture caps both cases at 1.2 s.
                    if (still && Time.time - r.Started < MaxCapture)
                    {
                        Sample(r);
                        Rebuild(r);
                        continue;
                    }
                    r.Capturing = false;
                    // Released marks the start of the fade; the geometry stays frozen from here
                    // on.
                    r.Released = Time.time;
                }
                float t = (Time.time - r.Released) / FadeSeconds;
                if (t >= 1f) { Stop(r); continue; }
                // Age runs from 0.2 to 1 over the fade.
                r.Properties.SetFloat(AgeId, 0.2f + t * 0.8f);
                // Fade holds at 1 for the first half, then eases to 0: t = 0.75 gives 0.5.
                r.Properties.SetFloat(FadeId, 1f - Mathf.SmoothStep(0f, 1f, (t - 0.5f) * 2f));
                r.Renderer.SetPropertyBlock(r.Properties);
            }
        }

        /// <summary>
        /// Hides the ribbon and resets its state but keeps the Mesh for reuse.
        /// </summary>
        private static void Stop(Ribbon r)
        {
            r.Active = false; r.Capturing = false; r.Actor = null; r.Count = 0;
            r.Root.SetActive(false);
        }

        /// <summary>
        /// Stops every ribbon; the pool itself remains.
        /// </summary>
        internal static void Clear()
        {
            if (_current == null) return;
            for (int i = 0; i < Pool; i++) Stop(_current._ribbons[i]);
        }

        // a ribbon outliving its ground could otherwise wait in mid-air for the
        // rest of the round
        private void OnDisable()
        {
            // Stops every ribbon when the pool is disabled.
            for (int i = 0; i < Pool; i++)
                if (_ribbons[i] != null) Stop(_ribbons[i]);
        }

        /// <summary>
        /// Each ribbon's Mesh is destroyed here; _current is cleared only if it still points here.
        /// </summary>
        private void OnDestroy()
        {
            if (_current == this) _current = null;
            for (int i = 0; i < Pool; i++)
                if (_ribbons[i] != null) Destroy(_ribbons[i].Mesh);
        }

        /// <summary>
        /// Sample, vertex and index buffers are sized once for MaxSamples: 64 samples give 128
        /// vertices and 378 indices.
        /// </summary>
        private sealed class Ribbon
        {
            internal GameObject Root; internal Mesh Mesh; internal MeshRenderer Renderer;
            internal int Count; internal Humanoid Actor; internal float Started; internal float Released;
            internal bool Active; internal bool Capturing;
            internal readonly MaterialPropertyBlock Properties = new();
            internal readonly Vector3[] Inner = new Vector3[MaxSamples];
            internal readonly Vector3[] Outer = new Vector3[MaxSamples];
            internal readonly Vector3[] Vertices = new Vector3[MaxSamples * 2];
            internal readonly Vector2[] Uv = new Vector2[MaxSamples * 2];
            internal readonly int[] Indices = new int[(MaxSamples - 1) * 6];
        }
    }
}
