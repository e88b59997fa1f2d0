/*
 * Builds the wind spell visuals from runtime particle systems and line renderers: cone gusts,
 * tumbling leaves, a leaf whirl that follows a character, a crescent with a leaf trail, a single
 * air stake, and flurries of curved strands. Wind, LeafWhirl, Leaves, Blade and Lines branch on
 * ElementalVfxRpc.IsPlaying. Outside playback they only hand their arguments to
 * ElementalVfxRpc.Send. On the playback path, and only with MagicVfxSettings.CustomEffects on,
 * they build objects. Crescent launches locally in both cases, while LinesRing and CrescentTrail
 * skip the branch. Each particle system or strand set gets a fresh material from
 * MagicMaterials.New, released by a destroy timer or by the OnDestroy of WindLines or WindStake;
 * only the leaf texture is cached.
 */
using System;
using PRIRONOR.Magic.Talents;
using PRIRONOR.Visuals;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    /// <summary>
    /// Wind, leaves, crescents and air streaks.
    /// </summary>
    internal static class WindVfx
    {
        /// <summary>
        /// Time of the last air warp, shared by every gust, so gusts fired within 0.08 s of each
        /// other produce a single warp.
        /// </summary>
        private static float _lastAirPush;

        /// <summary>
        /// Directions near zero, or within about 37 degrees of straight up (dot above 0.8), get a
        /// dome around the origin; all others get a directional burst. Example: range 10 and spread
        /// 20 clamp to a burst of reach 7 with cone 30; range 30 caps the reach at 12.
        /// </summary>
        private static void AirPush(Vector3 origin, Vector3 dir, float range, float spreadDeg)
        {
            if (Time.time - _lastAirPush < 0.08f) return;
            // The stamp moves only when a warp actually fires, so a steady stream of gusts still
            // yields about one warp every 0.08 s.
            _lastAirPush = Time.time;
            if (dir.sqrMagnitude < 0.01f || Vector3.Dot(dir.normalized, Vector3.up) > 0.8f)
            {
                AirWarp.Dome(origin, Mathf.Clamp(range * 0.5f, 2f, 8f), 0.6f, 0.9f);
                return;
            }
            AirWarp.Burst(origin, dir, Mathf.Clamp(range * 0.7f, 2f, 12f), 0.5f,
                Mathf.Clamp(spreadDeg * 1.5f, 30f, 85f), 0.9f);
        }

        // Every effect routes through the proxy unless it is being played back.
        internal static void Wind(Vector3 origin, Vector3 dir, float range, float spreadDeg,
            Color color, bool leaves = true)
        {
            // Outside playback the gust is only sent, with leaves packed as 1 or 0 into a float
            // slot; nothing is drawn on this path.
            if (!ElementalVfxRpc.IsPlaying)
            {
                ElementalVfxRpc.Send(ElementalVisual.Wind, origin, dir, range, spreadDeg,
                    leaves ? 1f : 0f, 0f, color);
                return;
            }
            if (!MagicVfxSettings.CustomEffects) return;
            AirPush(origin, dir, range, spreadDeg);
            var host = new GameObject("MT_Wind");
            // The cone emits along the host's forward axis, so the host faces dir; a near-zero dir
            // falls back to world forward because LookRotation needs a non-zero vector.
            host.transform.SetPositionAndRotation(origin,
                Quaternion.LookRotation(dir.sqrMagnitude > 0.01f ? dir : Vector3.forward));

            var ps = host.AddComponent<ParticleSystem>();
            // A freshly added ParticleSystem starts playing, and Unity does not accept a new
            // duration on a playing system, so it is stopped and cleared before main is
            // configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.duration = 0.3f;
            // Despite the name, this is a speed: range covered within the 0.45 s lifetime. With
            // range 9 it is 20 units/s, so start speeds run 14 to 20 and particles die after 6.3
            // to 9 units, reaching 70 to 100 percent of range.
            float travelTime = range / 0.45f;
            main.startLifetime = 0.45f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(travelTime * 0.7f, travelTime);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
            main.startColor = color;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = ps.emission;
            emission.rateOverTime = 0f;
            // Two bursts, 40 at once and 25 after 0.1 s, give 65 streaks; rate over time is zero
            // so nothing else is emitted.
            emission.SetBursts(new[] {
                new ParticleSystem.Burst(0f, 40), new ParticleSystem.Burst(0.1f, 25) });

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = spreadDeg;
            shape.radius = 0.2f;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            // The colour keys are white, so startColor is kept and only alpha is shaped, peaking
            // at 15 percent of each particle's life.
            col.color = FadeInOut(0.15f);

            var ren = host.GetComponent<ParticleSystemRenderer>();
            // Stretched billboards lengthen with particle speed, so faster streaks read as longer
            // gusts.
            ren.renderMode = ParticleSystemRenderMode.Stretch;
            ren.velocityScale = 0.06f;
            ren.lengthScale = 2f;
            var mat = MagicMaterials.New(MagicMaterials.Tex("heal_streak"), color);
            ren.sharedMaterial = mat;

            ps.Play();
            // The last particles die by about 0.55 s (a 0.1 s burst plus a 0.45 s life), so the
            // 1.5 s timers outlive them. The per-call material needs its own timer because the
            // renderer only references it.
            UnityEngine.Object.Destroy(host, 1.5f);
            UnityEngine.Object.Destroy(mat, 1.5f);
            // IsPlaying is still true here, so Leaves builds its 18 leaves locally instead of
            // sending a second message.
            if (leaves) Leaves(origin, dir, range, 18);
        }

        // Storm leaves whirling around a living target for the buff's life.
        internal static void LeafWhirl(Character owner, float radius, float seconds)
        {
            if (owner == null) return;
            if (!ElementalVfxRpc.IsPlaying)
            {
                // The owner's ZDOID travels with the message. Radius and seconds ride the generic
                // float slots, and direction and colours stay default.
                ElementalVfxRpc.Send(ElementalVisual.LeafWhirl, owner.transform.position,
                    default, radius, seconds, 0f, 0f, default, default, "",
                    owner.GetZDOID());
                return;
            }
            if (!MagicVfxSettings.CustomEffects) return;
            var host = new GameObject("MT_LeafWhirl");
            // The host is parented one unit above the owner's pivot, and with local simulation the
            // whole whirl moves with the character.
            host.transform.SetParent(owner.transform, false);
            host.transform.localPosition = Vector3.up * 1f;
            ArcaneAuraParticles.Attach(host.transform, owner, new Color(0.55f, 1f, 0.45f), seconds);
            var ps = host.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.duration = 1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.4f);
            // Start speed is zero, so all motion comes from the orbital velocity set below.
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.26f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.55f, 1f, 0.45f), new Color(0.9f, 0.85f, 0.35f));
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 260;
            var emission = ps.emission;
            // At 90 per second with lifetimes of 1.6 to 2.4 s, about 144 to 216 leaves stay alive,
            // under the 260 cap.
            emission.rateOverTime = 90f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;
            // A thickness of 0.08 emits only from the outer 8 percent of the sphere, so leaves
            // start in a shell near radius rather than filling it.
            shape.radiusThickness = 0.08f;
            var vol = ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.Local;
            // Orbital rates differ per axis, with Y fastest, which tilts the circling into a
            // wobbling swirl; linear velocity is zeroed so leaves do not drift away.
            vol.orbitalY = new ParticleSystem.MinMaxCurve(2.4f);
            vol.orbitalX = new ParticleSystem.MinMaxCurve(0.9f);
            vol.orbitalZ = new ParticleSystem.MinMaxCurve(0.6f);
            vol.x = vol.y = vol.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-8f, 8f);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Alpha fades in over the first 20 percent of life, holds until 75 percent, then fades
            // out.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f),
                        new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var ren = host.GetComponent<ParticleSystemRenderer>();
            ren.renderMode = ParticleSystemRenderMode.Billboard;
            var mat = MagicMaterials.New(LeafTexture(), Color.white);
            ren.sharedMaterial = mat;
            ps.Play();
            // The timers run 2.5 s past the buff, longer than the 2.4 s maximum lifetime, so
            // leaves emitted at the stop moment can finish fading.
            UnityEngine.Object.Destroy(host, seconds + 2.5f);
            UnityEngine.Object.Destroy(mat, seconds + 2.5f);
            var stopper = ps;
            // When the buff ends, only emission stops, and live leaves finish their lives. The
            // null check covers a host already destroyed. With no scheduler attached, After does
            // nothing and the host timer alone ends the whirl.
            MagicScheduler.After(seconds, () =>
            {
                if (stopper != null) stopper.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            });
        }

        // Slow tumbling leaves drifting away from the cast.
        internal static void Leaves(Vector3 origin, Vector3 dir, float range, int count)
        {
            if (!ElementalVfxRpc.IsPlaying)
            {
                // The leaf count rides a float slot of the message.
                ElementalVfxRpc.Send(ElementalVisual.Leaves, origin, dir, range, count,
                    0f, 0f, default);
                return;
            }
            if (!MagicVfxSettings.CustomEffects) return;
            var host = new GameObject("MT_Leaves");
            host.transform.SetPositionAndRotation(origin,
                Quaternion.LookRotation(dir.sqrMagnitude > 0.01f ? dir : Vector3.forward));
            var ps = host.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.duration = 0.3f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 2.7f);
            // Start speeds scale with range (0.6x to 1.2x), but the drag and noise below slow and
            // scatter the leaves, so they drift rather than fly for their full lifetime.
            main.startSpeed = new ParticleSystem.MinMaxCurve(range * 0.6f, range * 1.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.28f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.55f, 1f, 0.45f), new Color(0.9f, 0.85f, 0.35f));
            // The small gravity makes leaves sink slowly as they slow down.
            main.gravityModifier = 0.15f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            // All leaves come in one burst of count; Burst takes the count as a short.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 30f;
            shape.radius = 0.4f;
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-8f, 8f);
            var limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.drag = 2.5f;
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 1.2f;
            noise.frequency = 0.8f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.7f),
                        new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var ren = host.GetComponent<ParticleSystemRenderer>();
            ren.renderMode = ParticleSystemRenderMode.Billboard;
            var mat = MagicMaterials.New(LeafTexture(), Color.white);
            ren.sharedMaterial = mat;
            ps.Play();
            // 4.2 s exceeds the 0.3 s duration plus the 2.7 s maximum lifetime.
            UnityEngine.Object.Destroy(host, 4.2f);
            UnityEngine.Object.Destroy(mat, 4.2f);
        }

        internal static void Crescent(Vector3 origin, Vector3 dir, float range, float speed,
            Func<Vector3, bool> onStep = null)
        {
            // Unlike the other entry points, this sends only outside playback and still launches
            // the crescent locally in every case, with no CustomEffects check. The onStep callback
            // goes only to the local Launch, never into the message.
            if (!ElementalVfxRpc.IsPlaying)
                ElementalVfxRpc.Send(ElementalVisual.Crescent, origin, dir, range, speed,
                    0f, 0f, default, default, "", default, default, false);
            WindCrescent.Launch(origin, dir, range, speed, onStep);
        }

        // continuous leaf trail parented to the crescent, emitting by distance
        // travelled so the leaves linger along its path.
        internal static ParticleSystem CrescentTrail(Transform parent)
        {
            // Does no playback or settings check; the caller decides. With worldPositionStays
            // false, the host sits at the parent's origin.
            var host = new GameObject("MT_CrescentTrail");
            host.transform.SetParent(parent, false);
            var ps = host.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.24f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.55f, 1f, 0.45f), new Color(0.9f, 1f, 0.85f));
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 120;
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            // Emission is driven only by movement: 2.5 leaves per unit travelled. A still parent
            // emits none, and a 20-unit flight leaves about 50, within the 120 cap. World
            // simulation keeps them where they spawned.
            emission.rateOverDistance = 2.5f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.7f;
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-8f, 8f);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = FadeInOut(0.10f);
            var ren = host.GetComponent<ParticleSystemRenderer>();
            ren.renderMode = ParticleSystemRenderMode.Billboard;
            var mat = MagicMaterials.New(LeafTexture(), Color.white);
            ren.sharedMaterial = mat;
            ps.Play();
            // the host goes with its parent; the material is released on a timer.
            UnityEngine.Object.Destroy(mat, 8f);
            // The system is returned so the caller can stop or detach it.
            return ps;
        }

        /// <summary>
        /// White colour keys leave startColor alone; alpha rises from 0 to 1 at peak (a fraction of
        /// lifetime) and falls back to 0 at the end.
        /// </summary>
        private static Gradient FadeInOut(float peak)
        {
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, peak),
                        new GradientAlphaKey(0f, 1f) });
            return g;
        }

        /// <summary>
        /// Built on first use and shared by every leaf material. It is never destroyed here, and
        /// HideAndDontSave keeps it out of the hierarchy and out of scene unloads.
        /// </summary>
        private static Texture2D _leaf;

        internal static Texture2D LeafTexture()
        {
            if (_leaf != null) return _leaf;
            _leaf = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            for (var y = 0; y < 32; y++)
            {
                for (var x = 0; x < 32; x++)
                {
                    // u and v map pixel centres onto -1..1, with u across the leaf and v along it.
                    float u = (x + 0.5f) / 32f * 2f - 1f;
                    float v = (y + 0.5f) / 32f * 2f - 1f;
                    // Half-width of the leaf at row v: 0.55 at the middle, narrowing as a parabola
                    // to 0 at the tips. The Max below guards the division near the tips.
                    float half = 0.55f * (1f - v * v);
                    float edge = Mathf.Abs(u) / Mathf.Max(0.01f, half);
                    // edge is 0 on the midrib and 1 on the outline. Alpha is full up to edge 0.75,
                    // then ramps to 0, and rows with |v| at least 0.95 are cut. Example: centre
                    // pixel x=y=16 gives u=v=0.03125, half about 0.549, edge about 0.057, alpha 1.
                    float leaf = Mathf.Clamp01((1f - edge) * 4f) *
                                 (Mathf.Abs(v) < 0.95f ? 1f : 0f);
                    // Only the two centre columns (u = -0.03125 and 0.03125) fall under 0.05 and
                    // are brightened 1.3x as a vein.
                    float vein = Mathf.Abs(u) < 0.05f ? 1.3f : 1f;
                    _leaf.SetPixel(x, y, new Color(0.45f * vein, 0.8f * vein,
                        0.3f * vein, leaf));
                }
            }
            // Uploads the pixels once; later calls return the cached texture.
            _leaf.Apply();
            return _leaf;
        }

        // a single bright air stake along the aim. visual only - any damage the
        // spell does rides on the usual hit-scan/projectiles.
        internal static void Blade(Vector3 origin, Vector3 dir, float range, Color color)
        {
            if (!ElementalVfxRpc.IsPlaying)
            {
                ElementalVfxRpc.Send(ElementalVisual.Blade, origin, dir, range, 0f, 0f,
                    0f, color);
                return;
            }
            if (!MagicVfxSettings.CustomEffects) return;
            Stake(origin, dir, range);
        }

        // One bright streak per cast: it stabs from the hand out along the aim,
        // holds, and fades off.
        private static void Stake(Vector3 origin, Vector3 dir, float range)
        {
            // A near-zero direction or a range of 0.1 or less draws nothing.
            if (dir.sqrMagnitude < 0.01f || range <= 0.1f) return;
            var lead = new GameObject("MT_WindStake");
            var line = lead.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            var material = MagicMaterials.New(MagicMaterials.Tex("heal_streak"), Color.white);
            line.sharedMaterial = material;
            // Width tapers from 0.22 at the hand to 0.02 at the tip, with most of the drop in the
            // last 15 percent.
            line.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.22f), new Keyframe(0.85f, 0.12f), new Keyframe(1f, 0.02f));
            // WindStake takes over the material and animates the far end; Begin runs right after
            // AddComponent, before the component's first Update.
            lead.AddComponent<WindStake>().Begin(line, material, origin,
                origin + dir.normalized * range);
        }

        // ---- flurry of lines: thin strokes bursting out from the cast and
        // fading along their tails.

        internal static void Lines(Vector3 origin, Vector3 dir, float range, int strokes = 5)
        {
            if (!ElementalVfxRpc.IsPlaying)
            {
                ElementalVfxRpc.Send(ElementalVisual.Lines, origin, dir, range, strokes,
                    0f, 0f, default);
                return;
            }
            // Spawn makes its own CustomEffects check.
            WindLines.Spawn(origin, dir, range, strokes);
        }

        // A ring of line flurries expanding out around a point. Each one rides
        // its own direction, so together they read as a circle blooming outward.
        internal static void LinesRing(Vector3 center, float range,
            int directions = 6, int strokesPerDirection = 2)
        {
            // There is no send step, so the ring is drawn only where this is called. A random
            // start angle turns each ring; with 6 directions the flurries are 60 degrees apart,
            // each starting 0.4 units out.
            float start = UnityEngine.Random.Range(0f, 360f);
            for (int i = 0; i < directions; i++)
            {
                Vector3 d = Quaternion.Euler(0f, start + i * 360f / directions, 0f) * Vector3.forward;
                WindLines.Spawn(center + d * 0.4f, d, range, strokesPerDirection);
            }
        }
    }

    /// <summary>
    /// A single fading strand. Each one grows from its starting point along its
    /// *own* arc - bowed, curled, wobbling differently - so no two lines share a
    /// curve or a heading. Several are spawned diverging off one cast for the
    /// flurry; the random bend is what keeps that starburst from looking like a
    /// set of identical parallel flips.
    /// </summary>
    internal sealed class WindLines : MonoBehaviour
    {
        private const int Points = 48;
        /// <summary>
        /// Seconds for a stroke's head to run the whole path.
        /// </summary>
        private const float Travel = 0.45f;
        /// <summary>
        /// Used twice: as the seconds the tail lags the head, and as the sideways lean factor in
        /// Path.
        /// </summary>
        private const float Tail = 0.22f;
        private const float Life = 0.9f;

        private LineRenderer[] _lines;
        private Vector3[][] _paths;
        /// <summary>
        /// Per-stroke start offset in seconds, so strokes do not all appear at once.
        /// </summary>
        private float[] _delay;
        /// <summary>
        /// One material shared by every stroke of this flurry, owned here and destroyed in
        /// OnDestroy.
        /// </summary>
        private Material _mat;
        private float _age;

        internal static void Spawn(Vector3 origin, Vector3 dir, float range, int strokes)
        {
            if (!MagicVfxSettings.CustomEffects) return;
            // Strokes are clamped to 1..8. The aim is flattened onto the horizontal plane, and a
            // near-vertical aim falls back to world forward.
            strokes = Mathf.Clamp(strokes, 1, 8);
            Vector3 flat = Vector3.ProjectOnPlane(dir, Vector3.up);
            if (flat.sqrMagnitude < 0.001f) flat = Vector3.forward;
            var host = new GameObject("MT_WindLines");
            host.transform.SetPositionAndRotation(origin,
                Quaternion.LookRotation(flat.normalized, Vector3.up));
            var wind = host.AddComponent<WindLines>();
            wind._mat = MagicMaterials.New(MagicMaterials.Tex("heal_streak"), Color.white);
            wind._lines = new LineRenderer[strokes];
            wind._paths = new Vector3[strokes][];
            wind._delay = new float[strokes];

            for (int i = 0; i < strokes; i++)
            {
                // Sides spread evenly across -1..1: 5 strokes give -1, -0.5, 0, 0.5, 1, and a
                // single stroke stays centred.
                float lateral = strokes == 1 ? 0f : Mathf.Lerp(-1f, 1f, i / (float)(strokes - 1));
                wind._paths[i] = Path(lateral,
                    range * UnityEngine.Random.Range(0.8f, 1.05f),
                    UnityEngine.Random.Range(0.25f, 0.5f));
                wind._delay[i] = UnityEngine.Random.Range(0f, 0.12f);
                var go = new GameObject("Stroke");
                go.transform.SetParent(host.transform, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = wind._mat;
                // Local space lets the stored paths, built in the host's frame, follow the host's
                // rotation.
                lr.useWorldSpace = false;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.numCapVertices = 3;
                lr.widthCurve = new AnimationCurve(
                    new Keyframe(0f, 0.01f), new Keyframe(0.6f, 0.04f), new Keyframe(1f, 0.005f));
                // Each stroke starts empty; Update fills it once its delay has passed.
                lr.positionCount = 0;
                wind._lines[i] = lr;
            }
            // Every stroke has retracted by about 0.79 s (0.12 s delay plus 0.67 s), and the fade
            // ends at 0.9 s, so 1.2 s outlives both.
            Destroy(host, 1.2f);
        }

        // one line's path in the cast's local space. Every value that bends it is
        // random, so each stroke curves its own way, coils differently around the
        // axis, and wobbles on its own phase. The side lean ramps up so it flings
        // away from the centre in a separating ribbon.
        private static Vector3[] Path(float side, float range, float wobble)
        {
            var path = new Vector3[Points];
            float phase = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            for (int k = 0; k < Points; k++)
            {
                float u = k / (float)(Points - 1);
                // This envelope is zero at both ends, so the wobble bends only the middle and
                // every stroke starts at the origin.
                float f = Mathf.Sin(u * Mathf.PI);
                // The lean grows with u squared. With side 1 and range 10, the end sits 2.2 units
                // sideways.
                float x = side * range * Tail * u * u
                        + Mathf.Sin(u * Mathf.PI * 2f + phase) * wobble * f;
                // Each stroke climbs 0.4 units over its length, plus a half-strength vertical
                // wobble on its own phase.
                float y = 0.4f * u
                        + Mathf.Cos(u * Mathf.PI * 3f + phase) * wobble * 0.5f * f;
                path[k] = new Vector3(x, y, range * u);
            }
            return path;
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // Fade stays 1 until age 0.45, then falls linearly to 0 at 0.9; at 0.675 it is 0.5.
            float fade = Mathf.Clamp01(1f - (_age - Travel) / Travel);
            var col = new Color(0.83f, 0.9f, 0.86f, 0.48f * fade);
            // The material is shared, so one colour write tints every stroke. Shaders with
            // _TintColor get half the colour, which also halves the alpha.
            _mat.color = col;
            if (_mat.HasProperty("_TintColor")) _mat.SetColor("_TintColor", col * 0.5f);

            for (int i = 0; i < _lines.Length; i++)
            {
                float t = _age - _delay[i];
                if (t <= 0f) continue;
                // Example: at t = 0.3 the head is ceil(31.33) = 32 and the tail is floor(8.36) =
                // 8, showing 25 points. At about t = 0.67 the tail reaches the head, the count
                // drops to 1, and the stroke hides.
                int head = Mathf.Clamp(Mathf.CeilToInt(t / Travel * (Points - 1)), 0, Points - 1);
                int tail = Mathf.Clamp(Mathf.FloorToInt((t - Tail) / Travel * (Points - 1)), 0, head);
                var lr = _lines[i];
                int count = head - tail + 1;
                if (count < 2) { lr.positionCount = 0; continue; }
                lr.positionCount = count;
                for (int k = 0; k < count; k++)
                    lr.SetPosition(k, _paths[i][tail + k]);
            }
        }

        private void OnDestroy()
        {
            // The flurry owns its material, so it is released along with the host.
            if (_mat != null) Destroy(_mat);
        }
    }

    /// <summary>
    /// A self-destroying air stake: one bright, thin streak that stabs from the
    /// hand out along the aim, holds, and fades off to nothing.
    /// </summary>
    internal sealed class WindStake : MonoBehaviour
    {
        /// <summary>
        /// The stake grows for 0.12 s, holds until 0.37 s, fades out by 0.72 s, then destroys
        /// itself.
        /// </summary>
        private const float Draw = 0.12f;
        private const float Hold = 0.25f;
        private const float Fade = 0.35f;

        private LineRenderer _line;
        private Material _material;
        private Vector3 _from;
        private Vector3 _to;
        private float _start;

        internal void Begin(LineRenderer line, Material material, Vector3 from, Vector3 to)
        {
            _line = line;
            _material = material;
            _from = from;
            _to = to;
            _start = Time.time;
            // Both points start at from, so the line has zero length until the first Update.
            _line.SetPosition(0, from);
            _line.SetPosition(1, from);
        }

        private void Update()
        {
            // If the line has gone, the stake removes itself instead of touching a missing
            // renderer.
            if (_line == null) { Destroy(gameObject); return; }
            float life = Time.time - _start;
            _line.SetPosition(1, Vector3.Lerp(_from, _to, Mathf.Clamp01(life / Draw)));
            // Example: at life 0.545, (0.545 - 0.37) / 0.35 = 0.5, so alpha is 0.45.
            float alpha = life <= Draw + Hold
                ? 0.9f
                : 0.9f * (1f - Mathf.Clamp01((life - Draw - Hold) / Fade));
            var color = new Color(1f, 1f, 1f, alpha);
            _line.startColor = color;
            // The tip is slightly green at 60 percent of the start alpha, so the stake thins out
            // toward its end.
            _line.endColor = new Color(0.9f, 1f, 0.95f, alpha * 0.6f);
            if (life >= Draw + Hold + Fade) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // The material comes from Stake and is owned here, so it is released with the stake.
            if (_material != null) Destroy(_material);
        }
    }
}
