/*
 * Draws the on-screen effects for a set of axe abilities and triggers their sounds. Every ability
 * entry point calls AxeArtAudio before checking Visible, so sound still plays when effects are
 * off, headless, or not yet initialized. When visible, each effect is built from four shared
 * resources: a pool of crescent arcs, a pool of point-light flashes, a pool of ground gash quads,
 * and five looping particle systems. Initialize must run first to create all of these under one
 * root, and Dispose tears them down. Pools are reused in rotation, so each request takes the next
 * slot and overwrites the oldest. Tick fades the flash lights over time.
 */
using System.Linq;
using Jotunn.Managers;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Clubs;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    internal static class AxeArtFx
    {
        internal static readonly Color Crimson = new Color(1f, 0.08f, 0.06f, 1f);
        internal static readonly Color DeepRed = new Color(0.48f, 0.01f, 0.02f, 1f);
        private static readonly Color PureWhite = new Color(1f, 0.98f, 0.98f, 1f);
        private static readonly Color HotCore = new Color(1f, 0.94f, 0.94f, 1f);
        /// <summary>
        /// Layers that gash and ground raycasts hit, and that spark and blood particles collide
        /// with.
        /// </summary>
        private static readonly int Ground = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");

        /// <summary>
        /// Parent of every pooled object. Null before Initialize and after Dispose, and that null
        /// makes Visible false.
        /// </summary>
        private static Transform _root;
        private static AxeCrescent[] _crescents;
        private static Light[] _lights;
        private static float[] _lightAge;
        private static float[] _lightLife;
        private static float[] _lightPeak;
        private static AxeGash[] _gashes;
        /// <summary>
        /// Next pool slots to hand out. Each one wraps with modulo the pool length, so a new
        /// request replaces the oldest one even if it is still playing.
        /// </summary>
        private static int _nextCrescent;
        private static int _nextLight;
        private static int _nextGash;
        private static ParticleSystem _blood;
        private static ParticleSystem _mist;
        private static ParticleSystem _sparks;
        private static ParticleSystem _siphon;
        private static ParticleSystem _leaves;
        /// <summary>
        /// Effects need the pool root, the SlashEffects setting and a non-headless client. Audio
        /// calls are made before this check and are not affected by it.
        /// </summary>
        private static bool Visible => _root != null && SwordPresentationConfig.SlashEffects && !GUIManager.IsHeadless();

        /// <summary>
        /// Plays an angled axe slash in front of the chest. A side of 0 is treated as 1, and a
        /// negative side mirrors the arc. The finisher variant uses larger values, adds a second
        /// crossing slash, a ground shockwave and camera shake.
        /// </summary>
        internal static void Cleave(Vector3 chest, Vector3 forward, float range, int side, bool finisher)
        {
            AxeArtAudio.PlayCleave(chest, finisher);
            if (!Visible) return;
            forward = Flat(forward);
            Vector3 across = Vector3.Cross(Vector3.up, forward);
            float direction = side == 0 ? 1f : side;
            // Tilts the sideways axis 46 degrees around forward, toward the chosen side, and leans
            // it slightly forward. The result is the plane normal of the slash arcs.
            Vector3 angled = (Quaternion.AngleAxis(direction * 46f, forward) * across + forward * 0.22f).normalized;
            // For example, with range 3 a normal cleave reaches 1.68 and a finisher reaches 2.04.
            float reach = range * (finisher ? 0.68f : 0.56f);
            Vector3 reap = chest + forward * 0.38f;
            bool mirrored = direction < 0;
            // Three layered arcs follow: crimson, then white and deep red. Each later arc is
            // smaller, offset along the normal and delayed by 0.03 and 0.06 seconds, so they read
            // as trailing edges.
            Crescent(reap, reap, angled, forward, reach, finisher ? 185f : 155f,
                Crimson, finisher ? 0.22f : 0.17f, finisher ? 4.6f : 3.6f, 0.32f,
                mirrored, 0f, 0f);
            Crescent(reap - angled * 0.18f + forward * 0.12f, reap - angled * 0.18f + forward * 0.12f,
                angled, forward, reach * 0.88f, finisher ? 165f : 140f,
                PureWhite, 0.13f, 3.8f, 0.29f, mirrored, 0f, 0.03f);
            Crescent(reap + angled * 0.18f - forward * 0.08f, reap + angled * 0.18f - forward * 0.08f,
                angled, forward, reach * 0.76f, finisher ? 150f : 125f,
                DeepRed, 0.11f, 3.2f, 0.27f, mirrored, 0f, 0.06f);
            AirWarp.Burst(reap, forward, reach * 1.4f, 0.32f, 55f, 0.6f);
            // Point on the arc 70 degrees (85 for a finisher) around from forward, scaled to the
            // reach. Blood, sparks and mist spray from this point.
            Vector3 tip = reap + Swing(angled, forward, finisher ? 85f : 70f, mirrored) * reach;
            // Sprays blood along the arc tangent at the tip. The cross product is flipped for
            // mirrored swings so the spray follows the swing direction.
            Blood(tip, Vector3.Cross(angled, tip - reap).normalized * (mirrored ? -1f : 1f),
                finisher ? 32 : 18, 4.6f);
            Sparks(tip, finisher ? 16 : 8, 4.5f);
            Mist(tip, 3);
            // The gash runs forward with a sideways skew toward the swing side. It appears only if
            // a ground raycast near that point hits.
            Gash(reap + forward * reach * 0.8f, forward + across * direction * 0.35f,
                finisher ? 2.6f : 1.5f, finisher ? 0.6f : 0.36f);
            if (!finisher) return;
            // The reverse normal is tilted to the other side, so the finisher's extra arcs cross
            // the first slash in an X, with their mirror flag flipped.
            Vector3 reverse = (Quaternion.AngleAxis(-direction * 46f, forward) * across + forward * 0.22f).normalized;
            Crescent(reap, reap, reverse, forward, reach * 0.95f, 175f,
                Crimson, 0.18f, 4.2f, 0.32f, !mirrored, 0f, 0.04f);
            Crescent(reap + reverse * 0.16f, reap + reverse * 0.16f, reverse, forward, reach * 0.82f, 150f,
                HotCore, 0.11f, 3.6f, 0.28f, !mirrored, 0f, 0.07f);
            // The ground point under the end of the reach, or 1.1 below it if the raycast misses.
            // The shockwave, sparks, light and vanilla rock-hit effect are centred here.
            Vector3 stagger = Grounded(reap + forward * reach * 0.8f);
            ClubShockRing.Play(stagger, reach * 1.15f, 0.48f, 2);
            Sparks(stagger + Vector3.up * 0.25f, 26, 6f);
            Flash(stagger + Vector3.up * 0.8f, Crimson, 4f, 6.5f, 0.25f);
            SwordVanillaFx.Spawn("vfx_RockHit", stagger, 1f, 3f);
            GameCamera.instance?.AddShake(stagger, 7.5f, 0.24f);
        }

        /// <summary>
        /// One pulse of a spinning attack around the player. Each pulse rotates the bearing by 75
        /// degrees and odd pulses reverse the spin, so consecutive pulses look different.
        /// </summary>
        internal static void Whirl(Vector3 feet, float range, int pulse)
        {
            Vector3 chest = feet + Vector3.up * 0.95f;
            AxeArtAudio.PlayWhirl(chest, pulse);
            if (!Visible) return;
            bool mirrored = pulse % 2 == 1;
            float spin = mirrored ? -720f : 720f;
            Vector3 bearing = Quaternion.AngleAxis(pulse * 75f, Vector3.up) * Vector3.forward;
            // Three horizontal rings: a chest ring, a smaller ring 0.25 higher facing the opposite
            // bearing, and a low ring near the feet. The low ring is turned 90 degrees, uses the
            // opposite mirror and counter-spins at 0.8 times the speed.
            Crescent(chest, chest, Vector3.up, bearing, range * 0.92f, 300f,
                Crimson, 0.15f, 3.8f, 0.38f, mirrored, spin, 0f);
            Crescent(chest + Vector3.up * 0.25f, chest + Vector3.up * 0.25f,
                Vector3.up, -bearing, range * 0.68f, 290f,
                PureWhite, 0.11f, 3.6f, 0.35f, mirrored, spin * 1.15f, 0.03f);
            Crescent(feet + Vector3.up * 0.2f, feet + Vector3.up * 0.2f,
                Vector3.up, Quaternion.AngleAxis(90f, Vector3.up) * bearing, range * 0.8f, 270f,
                DeepRed, 0.09f, 3f, 0.34f, !mirrored, -spin * 0.8f, 0.05f);
            AirWarp.Dome(chest, range * 0.85f, 0.42f, 0.5f);
            float side = mirrored ? -1f : 1f;
            // Places 22 emitters evenly around a circle (16.3636 degrees is 360/22), offset by 70
            // degrees per pulse. Each one throws blood tangentially in the spin direction, plus
            // outward and upward.
            for (int i = 0; i < 22; i++)
            {
                Vector3 out_ = Quaternion.AngleAxis(i * 16.363636f + pulse * 70f, Vector3.up) * Vector3.forward;
                Vector3 through = Vector3.Cross(Vector3.up, out_) * side;
                EmitBlood(chest + out_ * range * 0.78f,
                    through * 3.8f + out_ * 2.4f + Vector3.up * 1.5f);
                // Sparks go only on even indices, which gives 11 per pulse, slightly inside the
                // blood ring.
                if ((i & 1) == 0)
                    Emit(_sparks, chest + out_ * range * 0.72f,
                        through * 4.5f + out_ * 2f + Vector3.up * 1.2f,
                        Color.Lerp(Crimson, Color.white, 0.4f), 0.06f, 0.32f);
            }
            Mist(chest, 4);
            Flash(chest, Crimson, 2.6f, 5f, 0.2f);
        }

        /// <summary>
        /// Draws blood being pulled from the target toward the caster. The visual part is skipped
        /// entirely if the siphon particle system is missing.
        /// </summary>
        internal static void ThirstSiphon(Vector3 target, Vector3 caster)
        {
            AxeArtAudio.PlayThirstSiphon(target);
            if (!Visible || _siphon == null) return;
            Vector3 toward = caster - target;
            float life = 0.48f;
            Crescent(target, target, Vector3.up, Flat(toward), 0.75f, 220f,
                Crimson, 0.14f, 3.4f, 0.3f, false, 0f, 0f);
            for (int i = 0; i < 24; i++)
            {
                Vector3 origin = target + Random.insideUnitSphere * 0.35f;
                Vector3 wind = Vector3.up * Mathf.Sin(i * 0.85f) * 0.65f;
                // Velocity is the offset to the caster divided by the particle life, so each
                // particle covers the distance in about 0.48 seconds. A sine-based vertical wind
                // per index makes the stream waver instead of moving in a straight line.
                Emit(_siphon, origin, (caster - origin) / life + wind,
                    i % 3 == 0 ? Crimson : DeepRed, Random.Range(0.12f, 0.2f), life);
            }
            Mist(target, 3);
            Blood(target, toward.normalized, 12, 2.4f);
        }

        /// <summary>
        /// Shows absorbed blood around the player. A spinning chest ring plus two rings that rise
        /// from near the feet to chest height, spinning in opposite directions.
        /// </summary>
        internal static void ThirstAbsorb(Vector3 feet)
        {
            AxeArtAudio.PlayThirstAbsorb(feet);
            if (!Visible) return;
            Vector3 chest = feet + Vector3.up * 1.05f;
            Crescent(chest, chest, Vector3.up, Vector3.forward, 1.35f, 280f,
                Crimson, 0.18f, 3.8f, 0.42f, false, 540f, 0f);
            Crescent(feet + Vector3.up * 0.2f, feet + Vector3.up * 1.85f,
                Vector3.up, Vector3.forward, 0.85f, 300f,
                PureWhite, 0.14f, 3.5f, 0.55f, false, 360f, 0.06f);
            Crescent(feet + Vector3.up * 0.35f, feet + Vector3.up * 1.65f,
                Vector3.up, Vector3.back, 0.65f, 280f,
                Crimson, 0.1f, 3.2f, 0.5f, true, -360f, 0.12f);
            // 24 drops at 15-degree steps, each at a random radius between 0.35 and 1.15. They
            // fall downward and drift slightly outward.
            for (int i = 0; i < 24; i++)
            {
                float angle = i * 15f * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * Random.Range(0.35f, 1.15f);
                Vector3 origin = chest + offset + Vector3.up * Random.Range(-0.1f, 0.55f);
                Emit(_blood, origin, Vector3.down * Random.Range(1.8f, 3.4f) + offset * 0.5f,
                    i % 2 == 0 ? Crimson : DeepRed, Random.Range(0.11f, 0.18f),
                    Random.Range(0.65f, 1f));
            }
            Mist(chest, 4);
            Flash(chest, new Color(1f, 0.2f, 0.25f), 3f, 5f, 0.42f);
        }

        /// <summary>
        /// Draws a thrown axe flying from start to end on a curved path, or back on the mirrored
        /// curve when returning.
        /// </summary>
        internal static void Boomerang(Vector3 start, Vector3 end, bool returning)
        {
            AxeArtAudio.PlayBoomerang(start, end, returning);
            if (!Visible) return;
            Vector3 travel = end - start;
            // Skips visuals for throws shorter than 0.1 metres, where the direction and curve
            // would be degenerate.
            if (travel.sqrMagnitude < 0.01f) return;
            Vector3 along = Flat(travel);
            Vector3 across = Vector3.Cross(Vector3.up, along);
            // Sideways bend of the path, 26 percent of the throw length. For example, a 10 m throw
            // bows 2.6 m to one side going out and to the other side coming back.
            Vector3 curve = across * (returning ? -1f : 1f) * travel.magnitude * 0.26f;
            float flight = 0.4f;
            // The arc normal is perpendicular to both the travel and the sideways axis. If that
            // cross product is near zero, up is used instead.
            Vector3 normal = Vector3.Cross(travel.normalized, across).sqrMagnitude > 0.001f
                ? Vector3.Cross(travel.normalized, across).normalized : Vector3.up;
            // The thrown axe model and both spinning arcs are given the same start, end, curve and
            // 0.4 s flight, so they move together.
            ThrownAxeVisual.Fly(start, end, curve, flight, returning);
            Crescent(start, end, normal, along, 0.78f, 240f, Crimson, 0.22f, 4f,
                flight, returning, 1900f, 0f, curve);
            Crescent(start, end, normal, -along, 0.64f, 220f, PureWhite, 0.16f, 3.6f,
                flight, returning, 1900f, 0f, curve);
            for (int i = 1; i <= 10; i++)
            {
                // Uses i/11 for i from 1 to 10, which gives interior points only. Blood drips
                // along the path but not at its ends.
                float t = i / 11f;
                EmitBlood(ThrownAxeVisual.FigureEightPoint(start, end, curve, t, returning),
                    across * (returning ? -2f : 2f) + Vector3.up * 1.2f);
            }
            // Only the return trip adds a flash and sparks at the end point, where the axe arrives
            // back.
            if (returning)
            {
                Flash(end, Crimson, 2.2f, 4f, 0.18f);
                Sparks(end, 14, 4f);
            }
        }

        /// <summary>
        /// One echo of a forward cleaving wave. The pulse number sets its tilt, height and mirror.
        /// </summary>
        internal static void ResonantEcho(Vector3 start, Vector3 end, int pulse)
        {
            AxeArtAudio.PlayEcho(start, end, pulse);
            if (!Visible) return;
            Vector3 along = Flat(end - start);
            Vector3 across = Vector3.Cross(Vector3.up, along);
            // The tilt alternates sign with the pulse and shrinks by 15 percent per pulse. Pulse 0
            // gives 38 degrees, pulse 1 gives -32.3 and pulse 2 gives 26.6.
            Vector3 angled = (Quaternion.AngleAxis((pulse % 2 == 0 ? 1f : -1f) *
                (1f - pulse * 0.15f) * 38f, along) * across + Vector3.up * 0.28f).normalized;
            // The reach is half the distance, clamped. A 2 m distance gives 1.3 (the floor), 4 m
            // gives 1.92, and 6 m is capped at 2.4.
            float reach = Mathf.Clamp((end - start).magnitude * 0.48f, 1.3f, 2.4f);
            // The cleft sits 65 percent of the reach ahead of start and is raised by 0.16 per
            // pulse above pulse 1. Pulse 0 is 0.16 lower.
            Vector3 cleft = start + along * (reach * 0.65f) + Vector3.up * ((pulse - 1) * 0.16f);
            bool mirrored = pulse % 2 == 1;
            // Each of the three arcs slides forward from its from point to its to point. The later
            // arcs start further back, so the echo reads as moving forward.
            Crescent(cleft - along * 0.22f, cleft + along * 0.25f, angled, along, reach,
                165f, Crimson, 0.19f, 4.2f, 0.28f, mirrored, 0f, 0f);
            Crescent(cleft - along * 0.45f + angled * 0.16f, cleft + along * 0.05f + angled * 0.16f,
                angled, along, reach * 0.88f, 150f,
                PureWhite, 0.13f, 3.8f, 0.26f, mirrored, 0f, 0.025f);
            Crescent(cleft - along * 0.68f - angled * 0.16f, cleft - along * 0.15f - angled * 0.16f,
                angled, along, reach * 0.76f, 135f,
                Crimson, 0.1f, 3.4f, 0.24f, mirrored, 0f, 0.05f);
            AirWarp.Burst(cleft, along, reach * 1.3f, 0.28f, 50f, 0.55f);
            Sparks(cleft + along * reach * 0.7f, 12, 4.8f);
            Blood(cleft + along * reach * 0.7f, along, 10, 3.5f);
            Flash(cleft + along * 0.5f, Crimson, 2.2f, 4.2f, 0.16f);
        }

        /// <summary>
        /// A ground-splitting chop that lands at end, snapped to the ground. Sounds and a vanilla
        /// hit effect are placed at the crack before the visibility check.
        /// </summary>
        internal static void Splitter(Vector3 start, Vector3 end, float scale)
        {
            Vector3 crack = Grounded(end);
            AxeArtAudio.PlaySplitter(crack);
            // Passes two vanilla prefab names, presumably trying them in turn, at the crack point.
            SwordVanillaFx.SpawnFirst(crack, null, "sfx_wood_destroyed", "sfx_sledge_hit");
            if (!Visible) return;
            Vector3 along = Flat(end - start);
            Vector3 across = Vector3.Cross(Vector3.up, along);
            Vector3 cleft = (start + crack) * 0.5f;
            // The reach scales with distance and scale, where any scale under 0.8 counts as 0.8,
            // then it is clamped to 1.6 to 2.8. For example, 4 m at scale 1 gives 2.2, and 4 m at
            // scale 0.5 gives 1.76.
            float reach = Mathf.Clamp((end - start).magnitude * 0.55f * Mathf.Max(0.8f, scale), 1.6f, 2.8f);
            Crescent(cleft + Vector3.up * 0.35f, crack + Vector3.up * 0.55f, across,
                along + Vector3.up * 0.25f, reach, 175f,
                Crimson, 0.24f, 4.6f, 0.34f, false, 0f, 0f);
            Crescent(cleft + Vector3.up * 0.35f, crack + Vector3.up * 0.55f, across,
                along + Vector3.up * 0.25f, reach * 0.86f, 160f,
                PureWhite, 0.16f, 4f, 0.32f, false, 0f, 0.02f);
            // Two arcs split away from the crack to either side, with opposite mirror flags, so
            // the crack looks like it opens both ways.
            Crescent(crack + Vector3.up * 0.25f, crack + across * 0.55f + Vector3.up * 0.4f,
                (along + Vector3.up * 0.6f).normalized, across, reach * 0.72f, 140f,
                Crimson, 0.15f, 3.6f, 0.3f, false, 0f, 0.05f);
            Crescent(crack + Vector3.up * 0.25f, crack - across * 0.55f + Vector3.up * 0.4f,
                (along + Vector3.up * 0.6f).normalized, -across, reach * 0.72f, 140f,
                Crimson, 0.15f, 3.6f, 0.3f, true, 0f, 0.05f);
            ClubScorch.Play(crack, reach * 1.35f, true);
            ClubShockRing.Play(crack, reach * 1.45f, 0.6f, 3);
            AirWarp.Dome(crack, reach * 1.2f, 0.55f, 0.55f);
            ClubEarthFx.Debris(crack, reach * 0.65f, 16);
            Sparks(crack + Vector3.up * 0.3f, 28, 6.5f);
            Gash(crack, along, 2.8f, 0.65f);
            Flash(crack + Vector3.up * 0.7f, Crimson, 4.2f, 7f, 0.28f);
            GameCamera.instance?.AddShake(crack, 11f, 0.38f);
        }

        /// <summary>
        /// Marks the start of the blood chain around the player with two counter-rotating rings and
        /// a circle of particles.
        /// </summary>
        internal static void BloodChainActivate(Vector3 chest)
        {
            AxeArtAudio.PlayBloodChain(chest);
            if (!Visible) return;
            Vector3 feet = Grounded(chest);
            Crescent(chest, chest, Vector3.up, Vector3.forward, 1.25f, 300f,
                Crimson, 0.16f, 3.8f, 0.45f, false, 480f, 0f);
            Crescent(chest + Vector3.up * 0.18f, chest + Vector3.up * 0.18f,
                Vector3.up, Vector3.back, 1.15f, 300f,
                PureWhite, 0.14f, 3.4f, 0.45f, true, -480f, 0.03f);
            // 16 points spaced 22.5 degrees apart on a 1.1 m circle at chest height. Each one
            // holds a near-still siphon particle and drops a blood particle.
            for (int i = 0; i < 16; i++)
            {
                float angle = i * 22.5f * Mathf.Deg2Rad;
                Vector3 point = chest + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 1.1f;
                Emit(_siphon, point, Vector3.up * 0.15f,
                    i % 2 == 0 ? Crimson : PureWhite, 0.2f, 0.55f);
                Emit(_blood, point, Vector3.down * Random.Range(1.6f, 3f),
                    Crimson, 0.14f, 0.75f);
            }
            // The gash lies under the ground point found below the chest.
            Gash(feet, Vector3.forward, 1.4f, 0.4f);
            Flash(chest, Crimson, 2.8f, 4.5f, 0.3f);
        }

        /// <summary>
        /// Draws a sagging chain of particles between two points, with hit effects at the to end.
        /// The visuals need the siphon system.
        /// </summary>
        internal static void BloodChain(Vector3 from, Vector3 to)
        {
            AxeArtAudio.PlayBloodChain(to, true);
            if (!Visible || _siphon == null) return;
            Vector3 between = to - from;
            // Points less than 0.2 m apart are replaced by a 1.2 m forward span, so the chain and
            // its directions stay defined.
            if (between.sqrMagnitude < 0.04f) between = Vector3.forward * 1.2f;
            // The sag is 18 percent of the length, capped at 1.25. A 5 m chain sags 0.9 m, and a
            // 10 m chain sags the full 1.25 m.
            float slack = Mathf.Min(1.25f, between.magnitude * 0.18f);
            // There are 21 links from t = 0 to t = 1. A sine curve lowers them, with the largest
            // drop at the midpoint and none at either end.
            for (int i = 0; i <= 20; i++)
            {
                float t = i / 20f;
                Vector3 link = from + between * t + Vector3.down * Mathf.Sin(t * Mathf.PI) * slack;
                // Odd-indexed links get PureWhite and the smaller size, and even ones get Crimson.
                // Later links also live longer, from 0.5 to 0.9 seconds.
                bool crimson = (i & 1) == 1;
                Emit(_siphon, link, Vector3.up * 0.04f, crimson ? PureWhite : Crimson,
                    crimson ? 0.2f : 0.24f, 0.5f + t * 0.4f);
                // Every third link (0, 3 and so on up to 18, which is 7 in all) also drips a blood
                // particle just below it.
                if (i % 3 == 0)
                    Emit(_blood, link + Vector3.down * 0.08f,
                        Vector3.down * Random.Range(2f, 3.6f), Crimson, Random.Range(0.12f, 0.18f), 0.8f);
            }
            Crescent(from, from, Vector3.up, Flat(between), 0.75f, 290f, PureWhite, 0.14f,
                3.4f, 0.38f, false, 0f, 0f);
            Crescent(to, to, -Flat(between), Vector3.up, 0.85f, 300f, Crimson, 0.18f,
                3.8f, 0.38f, false, 0f, 0.06f);
            Crescent(to, to, Vector3.up, -Flat(between), 0.75f, 290f, PureWhite, 0.14f,
                3.4f, 0.38f, true, 0f, 0.08f);
            Blood(to, Flat(between), 16, 3f);
            Mist(to, 3);
            Gash(to, between, 1.3f, 0.38f);
            Flash(to, Crimson, 2.8f, 4.2f, 0.24f);
        }

        /// <summary>
        /// A burst of leaves and blood around the player, with counter-spinning rings at the feet
        /// and chest. All visuals are skipped if the leaf system is missing.
        /// </summary>
        internal static void Fury(Vector3 chest)
        {
            AxeArtAudio.PlayFury(chest);
            if (!Visible || _leaves == null) return;
            Vector3 feet = Grounded(chest);
            ClubShockRing.Play(feet, 3.2f, 0.5f, 2, true);
            Crescent(feet + Vector3.up * 0.18f, feet + Vector3.up * 0.18f, Vector3.up, Vector3.forward,
                1.75f, 300f, PureWhite, 0.16f, 3.6f, 0.45f, false, 420f, 0f);
            Crescent(chest, chest, Vector3.up, Vector3.back, 1.25f, 290f,
                Crimson, 0.15f, 3.8f, 0.4f, true, -420f, 0.04f);
            // 26 leaves spread evenly around a circle (13.846154 degrees is 360/26), thrown
            // outward and upward.
            for (int i = 0; i < 26; i++)
            {
                Vector3 direction = Quaternion.AngleAxis(i * 13.846154f, Vector3.up) * Vector3.forward;
                Emit(_leaves, chest + direction * 0.4f,
                    direction * Random.Range(2.2f, 4.5f) + Vector3.up * Random.Range(1.2f, 2.8f),
                    (i & 1) == 0 ? Crimson : PureWhite, Random.Range(0.2f, 0.34f), 1.5f);
            }
            Blood(chest, Vector3.up, 14, 3.4f);
            Flash(chest, Crimson, 3f, 5.5f, 0.34f);
        }

        /// <summary>
        /// A smaller hit at a struck point, with two crossed arcs and a fan of leaves.
        /// </summary>
        internal static void FuryStrike(Vector3 point, Vector3 direction)
        {
            AxeArtAudio.PlayFury(point, true);
            if (!Visible) return;
            Vector3 along = Flat(direction);
            Vector3 angled = (Vector3.Cross(Vector3.up, along) + Vector3.up * 0.45f).normalized;
            Crescent(point, point, angled, along, 0.95f, 175f,
                Crimson, 0.18f, 4f, 0.28f, false, 0f, 0f);
            Crescent(point, point, -angled, along, 0.82f, 160f,
                PureWhite, 0.14f, 3.6f, 0.26f, true, 0f, 0.03f);
            // Only the leaves depend on the leaf system here. The arcs, blood and flash still play
            // without it.
            if (_leaves != null)
                for (int i = 0; i < 12; i++)
                {
                    // 12 directions at 30-degree steps around the strike direction, making a full
                    // fan.
                    Vector3 side = Quaternion.AngleAxis(i * 30f, Vector3.up) * along;
                    Emit(_leaves, point + Random.insideUnitSphere * 0.2f,
                        side * Random.Range(1.8f, 3.6f) + Vector3.up * Random.Range(0.8f, 2f),
                        (i & 1) == 0 ? Crimson : PureWhite, Random.Range(0.18f, 0.28f), 1.1f);
                }
            Blood(point, along, 12, 3.2f);
            Flash(point, Crimson, 2.2f, 3.8f, 0.18f);
        }

        /// <summary>
        /// A heavy impact at point that breaks through a defence. The vanilla sounds play even when
        /// effects are hidden.
        /// </summary>
        internal static void Breach(Vector3 point, Vector3 direction)
        {
            AxeArtAudio.PlayBreach(point);
            SwordVanillaFx.SpawnFirst(point, null, "sfx_wood_break", "sfx_metal_blocked");
            if (!Visible) return;
            Vector3 along = Flat(direction);
            // Two vertical arcs tilted plus and minus 42 degrees around the strike direction form
            // an X. The third, horizontal arc rings the impact.
            Crescent(point, point, along, Quaternion.AngleAxis(42f, along) * Vector3.up,
                0.9f, 165f, Crimson, 0.24f, 4.5f, 0.32f, false, 0f, 0f);
            Crescent(point, point, along, Quaternion.AngleAxis(-42f, along) * Vector3.up,
                0.9f, 165f, PureWhite, 0.22f, 4.2f, 0.32f, true, 0f, 0.03f);
            Crescent(point, point, Vector3.up, along, 1.1f, 220f,
                Crimson, 0.14f, 3.8f, 0.28f, false, 0f, 0.05f);
            ClubShockRing.Play(Grounded(point), 2.4f, 0.42f, 2);
            AirWarp.Burst(point, along, 2.2f, 0.42f, 45f, 0.9f);
            ClubEarthFx.Debris(point, 0.8f, 10);
            Sparks(point, 32, 7f);
            Blood(point, along, 14, 3.4f);
            Flash(point, Crimson, 3.8f, 5.5f, 0.24f);
            GameCamera.instance?.AddShake(point, 8f, 0.25f);
        }

        /// <summary>
        /// Builds every pooled object under a new root parented to parent. It does nothing on a
        /// headless client or when a root already exists, so repeat calls are harmless.
        /// </summary>
        internal static void Initialize(Transform parent)
        {
            if (Jotunn.Managers.GUIManager.IsHeadless() || _root != null) return;
            _root = new GameObject("MT_AxeArtFx").transform;
            _root.SetParent(parent, false);
            // 36 crescents, 4 flash lights and 18 gashes are created up front. Each is inactive or
            // disabled until an effect requests it.
            _crescents = new AxeCrescent[36];
            for (int i = 0; i < _crescents.Length; i++)
            {
                var child = new GameObject("MT_AxeCrescent");
                child.transform.SetParent(_root, false);
                _crescents[i] = child.AddComponent<AxeCrescent>();
                _crescents[i].Initialize();
                child.SetActive(false);
            }
            _lights = new Light[4];
            _lightAge = new float[4];
            _lightLife = new float[4];
            _lightPeak = new float[4];
            for (int i = 0; i < _lights.Length; i++)
            {
                var child = new GameObject("MT_AxeFlash");
                child.transform.SetParent(_root, false);
                _lights[i] = child.AddComponent<Light>();
                _lights[i].type = LightType.Point;
                // Flash lights cast no shadows and start disabled. Flash turns them on and Tick
                // turns them off.
                _lights[i].shadows = LightShadows.None;
                _lights[i].enabled = false;
            }
            Material gashMaterial = AxeGash.CreateMaterial();
            _gashes = new AxeGash[18];
            for (int i = 0; i < _gashes.Length; i++)
            {
                // Each gash is a built-in quad. Its collider is disabled at once, because
                // Object.Destroy only removes it at the end of the frame, so the quad never blocks
                // physics or the Ground raycasts.
                var child = GameObject.CreatePrimitive(PrimitiveType.Quad);
                var collider = child.GetComponent<Collider>();
                collider.enabled = false;
                Object.Destroy(collider);
                child.name = "MT_AxeGash";
                child.transform.SetParent(_root, false);
                _gashes[i] = child.AddComponent<AxeGash>();
                _gashes[i].Initialize(gashMaterial);
                child.SetActive(false);
            }
            // Blood uses a positive gravity argument and the streak and collision setup. Mist gets
            // a slight negative gravity argument, and siphon gets zero so its aimed velocities
            // carry it to the caster.
            _blood = Liquid("MT_AxeBlood", 1.1f, 0.09f, 220, 2.2f, true);
            _mist = Liquid("MT_AxeBloodMist", 0.8f, 0.9f, 40, -0.03f, false);
            _siphon = Liquid("MT_AxeSiphon", 0.55f, 0.16f, 120, 0f, false);
            // Sparks are stretched along their velocity and bounce off Ground layers, like blood,
            // but with a higher bounce.
            _sparks = SwordVisualResources.Particles(_root, PureWhite, 0.4f, 0.06f, 120, 1.2f);
            Stretch(_sparks, 0.05f);
            Collide(_sparks, 0.2f);
            // Leaves use the leaf material, a random start rotation over the full circle, and a
            // random spin between -3 and 3 radians per second.
            _leaves = SwordVisualResources.Particles(_root, Crimson, 1.4f, 0.26f, 40, 0.25f);
            _leaves.GetComponent<ParticleSystemRenderer>().sharedMaterial = SwordVisualResources.Leaf;
            var leafMain = _leaves.main;
            leafMain.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            var leafSpin = _leaves.rotationOverLifetime;
            leafSpin.enabled = true;
            leafSpin.z = new ParticleSystem.MinMaxCurve(-3f, 3f);
            // Every system must be set up this way before effects call Emit on it.
            Persistent(_blood); Persistent(_mist); Persistent(_siphon);
            Persistent(_sparks); Persistent(_leaves);
            // Adds a driver component to the root, so it lives and dies with the pool.
            _root.gameObject.AddComponent<AxeArtFxDriver>();
        }

        /// <summary>
        /// Destroys the root, which removes every pooled child with it, and clears the references.
        /// After this, Visible is false and the Crescent, Flash, Gash, Emit and Tick helpers return
        /// early until Initialize runs again.
        /// </summary>
        internal static void Dispose()
        {
            if (_root != null) Object.Destroy(_root.gameObject);
            _root = null;
            _crescents = null;
            _lights = null;
            _gashes = null;
            _leaves = null;
            _siphon = null;
            _sparks = null;
            _mist = null;
            _blood = null;
        }

        /// <summary>
        /// Hands the next crescent in the 36-slot ring to AxeCrescent.Show with all parameters. The
        /// optional bow defaults to zero and only Boomerang passes a curve.
        /// </summary>
        private static void Crescent(Vector3 from, Vector3 to, Vector3 normal, Vector3 middle,
            float radius, float arc, Color color, float width, float intensity,
            float life, bool mirror, float spin, float delay, Vector3 bow = default)
        {
            // Returns quietly before Initialize, or after Dispose.
            if (_crescents == null) return;
            AxeCrescent crescent = _crescents[_nextCrescent];
            // A 37th request in quick succession takes over slot 0 even if that arc is still
            // showing.
            _nextCrescent = (_nextCrescent + 1) % _crescents.Length;
            crescent.Show(from, to, bow, normal, middle, radius, arc, color, width, intensity,
                life, mirror, spin, delay);
        }

        /// <summary>
        /// Returns the direction reached by turning degrees around normal, starting from middle
        /// flattened onto the plane of normal. A mirrored swing turns the other way.
        /// </summary>
        private static Vector3 Swing(Vector3 normal, Vector3 middle, float degrees, bool mirror)
        {
            Vector3 across = Vector3.ProjectOnPlane(middle, normal).normalized;
            return Quaternion.AngleAxis(mirror ? degrees : -degrees, normal) * across;
        }

        /// <summary>
        /// Sprays count blood drops from a 0.15 m jitter around at. Each drop's velocity is the
        /// direction times 40 to 100 percent of speed, plus random scatter and a lift of 35 percent
        /// of speed.
        /// </summary>
        private static void Blood(Vector3 at, Vector3 direction, int count, float speed)
        {
            for (int i = 0; i < count; i++)
                EmitBlood(at + Random.insideUnitSphere * 0.15f,
                    direction * speed * Random.Range(0.4f, 1f) +
                    Random.insideUnitSphere * speed * 0.4f + Vector3.up * speed * 0.35f);
        }

        /// <summary>
        /// About 60 percent of drops are DeepRed and the rest Crimson, with random size and a life
        /// of 0.7 to 1.1 seconds.
        /// </summary>
        private static void EmitBlood(Vector3 at, Vector3 velocity)
        {
            Emit(_blood, at, velocity, Random.value < 0.6f ? DeepRed : Crimson,
                Random.Range(0.05f, 0.12f), Random.Range(0.7f, 1.1f));
        }

        /// <summary>
        /// Mist puffs use a semi-transparent dark red and drift slowly upward.
        /// </summary>
        private static void Mist(Vector3 at, int count)
        {
            for (int i = 0; i < count; i++)
                Emit(_mist, at + Random.insideUnitSphere * 0.3f,
                    Random.insideUnitSphere * 0.4f + Vector3.up * 0.3f,
                    new Color(0.5f, 0.02f, 0.02f, 0.35f),
                    Random.Range(0.6f, 1f), 0.8f);
        }

        /// <summary>
        /// Sparks burst in all directions from one point with an upward bias, alternating white and
        /// crimson.
        /// </summary>
        private static void Sparks(Vector3 at, int count, float speed)
        {
            for (int i = 0; i < count; i++)
                Emit(_sparks, at, Random.onUnitSphere * speed * Random.Range(0.5f, 1f) +
                    Vector3.up * speed * 0.3f, (i & 1) == 0 ? PureWhite : Crimson,
                    Random.Range(0.04f, 0.08f), Random.Range(0.25f, 0.45f));
        }

        /// <summary>
        /// Emits one particle with exact settings. A missing system makes the call a no-op, which
        /// is why effects can run with partly built systems.
        /// </summary>
        private static void Emit(ParticleSystem system, Vector3 at, Vector3 velocity,
            Color color, float size, float life)
        {
            if (system == null) return;
            // Turning off applyShapeToPosition makes the particle start at exactly at, not offset
            // by the system's shape module.
            var p = new ParticleSystem.EmitParams
            {
                position = at, velocity = velocity,
                startColor = color, startSize = size, startLifetime = life,
                applyShapeToPosition = false
            };
            system.Emit(p, 1);
        }

        /// <summary>
        /// Lights the next of the four pooled lights. The peak intensity is stored so Tick can fade
        /// it from there. A fifth flash within its lifetime reuses the oldest light.
        /// </summary>
        private static void Flash(Vector3 at, Color color, float intensity, float range, float life)
        {
            if (_lights == null) return;
            int light = _nextLight;
            _nextLight = (_nextLight + 1) % _lights.Length;
            Light lamp = _lights[light];
            lamp.transform.position = at;
            lamp.color = color;
            lamp.range = range;
            lamp.intensity = intensity;
            lamp.enabled = true;
            _lightAge[light] = 0f;
            _lightLife[light] = life;
            _lightPeak[light] = intensity;
        }

        /// <summary>
        /// Places a gash decal on ground hit by a ray cast 1.5 m above near, searching 4 m down
        /// (from 1.5 above to 2.5 below). If nothing is hit, no gash appears and no slot is used.
        /// </summary>
        private static void Gash(Vector3 near, Vector3 along, float length, float width)
        {
            if (_gashes == null) return;
            if (!Physics.Raycast(near + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit,
                4f, Ground, QueryTriggerInteraction.Ignore)) return;
            AxeGash gash = _gashes[_nextGash];
            _nextGash = (_nextGash + 1) % _gashes.Length;
            gash.Show(hit.point, hit.normal, along, length, width);
        }

        /// <summary>
        /// Finds the ground under at by casting 4 m down from 1 m above it. If nothing is hit, it
        /// falls back to 1.1 m below at, which approximates the feet when at is a chest position.
        /// </summary>
        private static Vector3 Grounded(Vector3 at)
        {
            return Physics.Raycast(at + Vector3.up, Vector3.down, out RaycastHit hit,
                4f, Ground, QueryTriggerInteraction.Ignore)
                ? hit.point : at - Vector3.up * 1.1f;
        }

        /// <summary>
        /// Removes the vertical part and normalizes. For example, (3, 5, 4) becomes (0.6, 0, 0.8).
        /// A straight-up or zero input falls back to world forward.
        /// </summary>
        private static Vector3 Flat(Vector3 direction)
        {
            direction.y = 0f;
            return direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
        }

        /// <summary>
        /// Creates a crimson particle system with the water droplet material. Its colour dims to 70
        /// percent over its life, and its alpha holds at 0.9 until 60 percent of the life, then
        /// fades to zero.
        /// </summary>
        private static ParticleSystem Liquid(string name, float life, float size, int maximum,
            float gravity, bool streaks)
        {
            var system = SwordVisualResources.Particles(_root, Crimson, life, size, maximum, gravity);
            system.gameObject.name = name;
            system.GetComponent<ParticleSystemRenderer>().sharedMaterial = SwordVisualResources.WaterDroplet;
            var color = system.colorOverLifetime;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.7f, 0.7f, 0.7f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.9f, 0.6f), new GradientAlphaKey(0f, 1f) });
            color.color = gradient;
            // Only systems built with streaks (blood here) get stretched rendering and ground
            // collision.
            if (!streaks) return system;
            Stretch(system, 0.035f);
            Collide(system, 0.05f);
            return system;
        }

        /// <summary>
        /// Sets the system to loop and starts it.
        /// </summary>
        private static void Persistent(ParticleSystem system)
        {
            var main = system.main;
            main.loop = true;
            system.Play();
        }

        /// <summary>
        /// Stretched billboards get longer the faster a particle moves, scaled by velocityScale.
        /// </summary>
        private static void Stretch(ParticleSystem system, float velocityScale)
        {
            var renderer = system.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = velocityScale;
            renderer.lengthScale = 1.2f;
        }

        /// <summary>
        /// Uses low-quality 3D world collision against Ground layers. A dampen of 0.85 removes most
        /// of the speed on impact, bounce sets the rebound, and each collision takes 15 percent off
        /// the particle's life.
        /// </summary>
        private static void Collide(ParticleSystem system, float bounce)
        {
            var collision = system.collision;
            collision.enabled = true;
            collision.type = ParticleSystemCollisionType.World;
            collision.mode = ParticleSystemCollisionMode.Collision3D;
            collision.quality = ParticleSystemCollisionQuality.Low;
            collision.collidesWith = Ground;
            collision.dampen = 0.85f;
            collision.bounce = bounce;
            collision.lifetimeLoss = 0.15f;
        }

        /// <summary>
        /// Must be called with elapsed time, or flashes stay lit at full intensity. Each enabled
        /// light ages by dt and fades with the square of its remaining fraction.
        /// </summary>
        internal static void Tick(float dt)
        {
            if (_lights == null) return;
            for (int i = 0; i < _lights.Length; i++)
            {
                if (!_lights[i].enabled) continue;
                _lightAge[i] += dt;
                // Life is floored at 0.01 to avoid dividing by zero. For example, with life 0.25
                // at age 0.125, left is 0.5 and intensity is 25 percent of the peak.
                float left = 1f - _lightAge[i] / Mathf.Max(0.01f, _lightLife[i]);
                // The light is switched off once its age reaches its life, which frees it visually
                // until Flash reuses it.
                if (left <= 0f) _lights[i].enabled = false;
                else _lights[i].intensity = _lightPeak[i] * left * left;
            }
        }
    }
}
