/*
 * Shows short-lived slash, ring and thrust effects from a pool of 32 reusable mesh objects.
 * Initialize builds the pool once under the given parent: three shared meshes (a crescent arc, a
 * full ring and a lance) and 32 hidden slots that all use one template material. The public entry
 * points (Coating, ElementalCoating, Contact, Path, Rise, Impact) work out a position, size,
 * lifetime and rotation and pass them to Play. Play takes a free slot, or the oldest one, sets
 * that slot's shader values through its own MaterialPropertyBlock and shows it. Update then
 * animates every active slot each frame and hides it when its time runs out, and sweep blades are
 * first offered to ElementalSweepTrail.
 */
using System;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    internal sealed class ElementalSlashView : MonoBehaviour
    {
        /// <summary>
        /// Divisions along each arc, giving 97 vertex pairs and 96 quads per mesh built by
        /// BuildMesh.
        /// </summary>
        private const int Samples = 96;
        /// <summary>
        /// The single pool instance. While it is null, every static entry point does nothing;
        /// Initialize sets it and OnDestroy clears it.
        /// </summary>
        private static ElementalSlashView _current;

        /// <summary>
        /// Property IDs are looked up once and reused for every slot; ElementalSweepTrail uses the
        /// same names on the same template material.
        /// </summary>
        private static readonly int FadeId = Shader.PropertyToID("_Fade");
        private static readonly int WindId = Shader.PropertyToID("_Wind");
        private static readonly int SeedId = Shader.PropertyToID("_Seed");
        private static readonly int ShapeId = Shader.PropertyToID("_Shape");
        private static readonly int AgeId = Shader.PropertyToID("_Age");

        /// <summary>
        /// Fixed capacity: once all 32 slots are busy, Acquire hands back the oldest one and it is
        /// restarted.
        /// </summary>
        private readonly Slot[] _slots = new Slot[32];
        private Mesh _crescent;
        private Mesh _ring;
        private Mesh _lance;

        internal static void Initialize(Transform parent)
        {
            // A second call leaves the existing pool in place, and no pool is built when
            // GUIManager reports a headless instance.
            if (_current != null || GUIManager.IsHeadless()) return;
            Material source = AnimeWaterRibbon.SlashTemplate();
            // Without a template material no pool is created, so _current stays null and Play
            // keeps returning early.
            if (source == null) return;
            GameObject host = new("MT_ElementalSlashPool");
            host.transform.SetParent(parent, false);
            _current = host.AddComponent<ElementalSlashView>();
            _current._crescent = BuildMesh(false);
            _current._ring = BuildMesh(true);
            _current._lance = BuildLance();
            for (int i = 0; i < _current._slots.Length; i++)
            {
                Slot slot = new();
                GameObject go = new("MT_ElementalSlash");
                slot.Root = go.transform;
                slot.Root.SetParent(host.transform, false);
                slot.Filter = go.AddComponent<MeshFilter>();
                slot.Renderer = go.AddComponent<MeshRenderer>();
                // Every slot shares one material; the values for each effect go through the slot's
                // property block, so setting them does not change the shared material.
                slot.Renderer.sharedMaterial = source;
                slot.Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                slot.Renderer.receiveShadows = false;
                // Slots stay hidden until Play activates them.
                go.SetActive(false);
                _current._slots[i] = slot;
            }
        }

        /// <summary>
        /// Builds a unit-radius strip of quads in the XZ plane between an inner and an outer edge.
        /// The crescent spans -82° to 82° and is thickest in the middle, while the ring spans the
        /// full 360° with a constant width of 0.22.
        /// </summary>
        private static Mesh BuildMesh(bool ring)
        {
            Vector3[] vertices = new Vector3[(Samples + 1) * 2];
            Vector2[] uv = new Vector2[vertices.Length]; int[] tris = new int[Samples * 6];
            for (int i = 0; i <= Samples; i++)
            {
                float a = i / (float)Samples;
                // Worked example: a = 0.5 gives angle 0, so radial is (0, 0, 1), the middle of the
                // arc pointing along +Z.
                float angle = Mathf.Lerp(ring ? -180f : -82f, ring ? 180f : 82f, a) * Mathf.Deg2Rad;
                Vector3 radial = new(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                // For the crescent, a = 0.5 gives inner 0.58, which puts the inner vertex at
                // radius 0.42; at a = 0 or a = 1 inner is 0, so both vertices meet and the tips
                // close to a point.
                float inner = ring ? 0.22f : 0.58f * Mathf.Pow(Mathf.Sin(a * Mathf.PI), 0.5f);
                vertices[i * 2] = radial * (1f - inner); vertices[i * 2 + 1] = radial;
                // u runs along the arc and v goes from 0 on the inner edge to 1 on the outer edge.
                uv[i * 2] = new(a, 0f); uv[i * 2 + 1] = new(a, 1f);
                // The last pair has no following pair to join, so it adds no triangles.
                if (i == Samples) continue;
                // Two triangles join pair i (b, b+1) to pair i+1 (b+2, b+3).
                int b = i * 2, t = i * 6; tris[t] = b; tris[t + 1] = b + 1; tris[t + 2] = b + 2; tris[t + 3] = b + 1; tris[t + 4] = b + 3; tris[t + 5] = b + 2;
            }
            Mesh mesh = new() { name = ring ? "MT_PressureWave" : "MT_CurvedElementalBlade", vertices = vertices, uv = uv, triangles = tris };
            // UploadMeshData(true) drops the CPU-side copy, so these meshes cannot be read or
            // edited after this point.
            mesh.RecalculateBounds(); mesh.UploadMeshData(true); return mesh;
        }

        /// <summary>
        /// Builds a lance of unit length along +Z from two crossed strips: one horizontal, and one
        /// vertical at 0.55 of its width. Each of the 33 stations adds 4 vertices.
        /// </summary>
        private static Mesh BuildLance()
        {
            const int N = 32;
            Vector3[] vertices = new Vector3[(N + 1) * 4]; Vector2[] uv = new Vector2[vertices.Length]; int[] tris = new int[N * 12];
            for (int i = 0; i <= N; i++)
            {
                // Worked values for the half-width: about 0.075 at the base (a = 0), about 0.17 at
                // a = 0.5, and 0.26 × 0.15 = 0.039 at the tip (a = 1).
                float a = i / (float)N, half = 0.26f * Mathf.Pow(Mathf.Sin(Mathf.Lerp(0.08f, 1f, a) * Mathf.PI * 0.5f), 0.6f) * (1f - a * a * 0.85f);
                Vector3 center = new(0, 0, a);
                // Vertices 0 and 1 of a station are the left and right points, 2 and 3 the lower
                // and upper points; both pairs share v = 0 and v = 1.
                for (int j = 0; j < 2; j++) { vertices[i * 4 + j] = center + Vector3.right * ((j == 0 ? -1 : 1) * half); vertices[i * 4 + j + 2] = center + Vector3.up * ((j == 0 ? -1 : 1) * half * 0.55f); uv[i * 4 + j] = uv[i * 4 + j + 2] = new(a, j); }
                if (i == N) continue;
                // Side 0 joins the horizontal pair to the same pair at the next station (offset
                // +4), and side 1 does the same for the vertical pair, giving 12 indices per
                // station.
                for (int side = 0; side < 2; side++) { int b = i * 4 + side * 2, t = i * 12 + side * 6; tris[t] = b; tris[t + 1] = b + 1; tris[t + 2] = b + 4; tris[t + 3] = b + 1; tris[t + 4] = b + 5; tris[t + 5] = b + 4; }
            }
            Mesh mesh = new() { name = "MT_ElementalThrust", vertices = vertices, uv = uv, triangles = tris }; mesh.RecalculateBounds(); mesh.UploadMeshData(true); return mesh;
        }

        /// <summary>
        /// The kinds passed on are 0 or 1 for Coating and 4 or 5 for ElementalCoating.
        /// </summary>
        internal static void Coating(Humanoid actor, bool water, bool sweep) => Blade(actor, water ? 0 : 1, sweep);
        internal static void ElementalCoating(Humanoid actor, bool lightning, bool sweep) => Blade(actor, lightning ? 4 : 5, sweep);
        private static void Blade(Humanoid actor, int kind, bool sweep)
        {
            if (actor == null) return;
            // Forward is flattened onto the ground plane. When it is nearly vertical it falls back
            // to world forward, so LookRotation never gets a zero vector.
            Vector3 forward = actor.transform.forward; forward.y = 0f; if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
            Vector3 center = actor.GetCenterPoint();
            // ElementalSweepTrail.Play returns true whenever its pool exists, so the crescent
            // below is used only when there is no trail pool.
            if (sweep && ElementalSweepTrail.Play(actor, kind)) return;
            // Fallback crescent: radius 2.5, lasts 0.46 s, rolled -12° about forward, and follows
            // the actor.
            if (sweep) { Play(center, 2.5f, kind, actor, 0.46f, Quaternion.LookRotation(forward) * Quaternion.Euler(0f, 0f, -12f), false); return; }
            // A thrust starts 45% of the way from the body centre toward the blade point.
            Vector3 aimed = WeaponArtLooks.BladePoint(actor, center + forward * 1.3f), edge = Vector3.Lerp(center, aimed, 0.45f);
            Play(edge, 2.6f, kind, actor, 0.32f, Quaternion.LookRotation(forward), true);
        }
        internal static void Contact(Vector3 point, Vector3 dir, int kind, bool echo)
        {
            // An echo gives a smaller (0.55 vs 0.9) and shorter-lived (0.16 vs 0.22 s) lance. Its
            // origin is pulled back by 0.45 × radius, so the lance straddles the contact point.
            if (dir.sqrMagnitude < 0.001f) dir = Vector3.forward; dir.Normalize(); float radius = echo ? 0.55f : 0.9f;
            Play(point - dir * radius * 0.45f, radius, kind, null, echo ? 0.16f : 0.22f, Quaternion.LookRotation(dir), true, 0.8f);
        }
        internal static void Path(Vector3 from, Vector3 to, int kind)
        {
            // Path lengths under 0.5 are skipped. Thickness in Update is Radius × Width = r × 1.6
            // / r, so it stays 1.6 for r between about 2.67 and 12; r = 20 instead gets Width
            // clamped to 0.12.
            Vector3 d = to - from; float r = d.magnitude; if (r < 0.5f) return;
            Play(from, r, kind, null, 0.34f, Quaternion.LookRotation(d / r), true, Mathf.Clamp(1.6f / r, 0.12f, 0.6f));
        }
        /// <summary>
        /// Rise plays a kind 3 ring that Update lifts 2.4 units over its 0.55 s; Impact plays a
        /// kind 2 ring raised 0.12 units with radius equal to range.
        /// </summary>
        internal static void Rise(Vector3 feet) { Play(feet, 1.4f, 3, null, 0.55f, Quaternion.identity, false); }
        internal static void Impact(Vector3 feet, float range) { Play(feet + Vector3.up * 0.12f, range, 2, null, 0.65f, Quaternion.identity, false); }

        /// <summary>
        /// Returns the first inactive slot. When all slots are active it returns the one with the
        /// earliest Started, and Play then overwrites it mid-animation.
        /// </summary>
        private Slot Acquire()
        {
            Slot oldest = null;
            for (int i = 0; i < _slots.Length; i++) { Slot s = _slots[i]; if (!s.Active) return s; if (oldest == null || s.Started < oldest.Started) oldest = s; }
            return oldest;
        }

        private static void Play(Vector3 origin, float radius, int kind, Humanoid actor, float duration, Quaternion rotation, bool thrust, float width = 1f)
        {
            // Nothing plays without a pool or while slash effects are switched off.
            if (_current == null || !SwordPresentationConfig.SlashEffects) return;
            Slot s = _current.Acquire(); s.Thrust = thrust; s.Width = width;
            // Radius is clamped to 0.2–12 whatever the caller passes.
            s.Started = Time.time; s.Duration = duration; s.Radius = Mathf.Clamp(radius, 0.2f, 12f);
            s.Actor = actor; s.Origin = origin; s.Kind = kind; s.Active = true;
            // The offset from the actor's centre lets Update keep the effect pinned to a moving
            // actor.
            s.ActorOffset = actor != null ? origin - actor.GetCenterPoint() : Vector3.zero;
            // Mesh choice: a thrust always uses the lance; otherwise kinds 2 and 3 use the ring
            // and all other kinds the crescent.
            s.Filter.sharedMesh = thrust ? _current._lance : kind == 2 || kind == 3 ? _current._ring : _current._crescent;
            s.Properties.SetFloat(SeedId, UnityEngine.Random.value * 64f);
            s.Properties.SetFloat(ShapeId, thrust ? 1f : 0f);
            // Wind by kind: 0→0, 1→1, 2→2, 3→2, 4→3, 5→4.
            s.Root.SetPositionAndRotation(origin, rotation); s.Properties.SetFloat(WindId, kind >= 4 ? kind - 1 : kind >= 2 ? 2f : kind);
            // Fade starts at 0, so the slot shows nothing until Update raises it.
            s.Properties.SetFloat(FadeId, 0f); s.Properties.SetFloat(AgeId, 0f);
            s.Renderer.SetPropertyBlock(s.Properties); s.Root.gameObject.SetActive(true);
        }

        private void Update()
        {
            for (int i = 0; i < _slots.Length; i++)
            {
                Slot s = _slots[i]; if (s == null || !s.Active) continue;
                // t is the normalised age: 0 at Play, 1 at the end of Duration.
                float t = (Time.time - s.Started) / s.Duration;
                // A slot ends when its time is up, when effects are switched off, or when its
                // actor dies; the actor reference is dropped so the slot does not keep holding it.
                if (t >= 1f || !SwordPresentationConfig.SlashEffects || s.Actor != null && s.Actor.IsDead())
                { s.Active = false; s.Actor = null; s.Root.gameObject.SetActive(false); continue; }
                // The effect follows the actor only for the first 35% of its life and then stays
                // where it was.
                if (s.Actor != null && t < 0.35f) s.Root.position = s.Actor.GetCenterPoint() + s.ActorOffset;
                // Rings grow with an ease-out from 0.16 to 1 (t = 0.5 gives 0.79 of Radius); other
                // shapes scale linearly from 0.82 to 1.12.
                float scale = s.Kind == 2 || s.Kind == 3 ? Mathf.Lerp(0.16f, 1f, 1f - (1f - t) * (1f - t)) : Mathf.Lerp(0.82f, 1.12f, t);
                if (s.Thrust)
                {
                    // The lance thins to 55% of its starting thickness, while its length grows
                    // from 35% to full over the first quarter of its life (t = 0.125 gives 0.675).
                    float thickness = s.Radius * s.Width * Mathf.Lerp(1f, 0.55f, t);
                    s.Root.localScale = new(thickness, thickness, s.Radius * Mathf.Min(1f, Mathf.Lerp(0.35f, 1f, t / 0.25f)));
                }
                else s.Root.localScale = Vector3.one * (s.Radius * scale);
                // Kind 3 ignores actor following and rises from Origin by t × 2.4.
                if (s.Kind == 3) s.Root.position = s.Origin + Vector3.up * (t * 2.4f);
                s.Properties.SetFloat(AgeId, t);
                // The first factor ramps from 0 to 1 over the first 5% of life. Unity's SmoothStep
                // interpolates between its first two arguments, so the second factor eases from
                // 0.4 to 0: t = 0.5 gives a Fade of 0.2.
                s.Properties.SetFloat(FadeId, Mathf.SmoothStep(0f, 1f, t / 0.05f) * (1f - Mathf.SmoothStep(0.6f, 1f, t)));
                s.Renderer.SetPropertyBlock(s.Properties);
            }
        }

        /// <summary>
        /// Hides every slot but keeps the pool and its meshes for reuse.
        /// </summary>
        internal static void Clear()
        {
            if (_current == null) return;
            for (int i = 0; i < _current._slots.Length; i++) { Slot s = _current._slots[i]; if (s != null) { s.Active = false; s.Actor = null; s.Root.gameObject.SetActive(false); } }
        }

        /// <summary>
        /// The three meshes are created by this component and destroyed with it; _current is
        /// cleared only if it still points here.
        /// </summary>
        private void OnDestroy() { if (_current == this) _current = null; Destroy(_crescent); Destroy(_ring); Destroy(_lance); }

        /// <summary>
        /// Per-effect state; each slot has its own property block so shader values do not carry
        /// over between slots.
        /// </summary>
        private sealed class Slot
        {
            internal Transform Root; internal MeshFilter Filter; internal MeshRenderer Renderer;
            internal float Started; internal float Duration; internal float Radius; internal int Kind; internal bool Thrust;
            internal Humanoid Actor; internal Vector3 Origin; internal Vector3 ActorOffset; internal bool Active;
            internal readonly MaterialPropertyBlock Properties = new(); internal float Width = 1f;
        }
    }
}
