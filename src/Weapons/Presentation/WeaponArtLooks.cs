/*
 * Plays the sound and draws the visuals for weapon arts, coatings and dagger contacts. Public
 * methods usually call Sound first. Sound does nothing when headless or when ability sounds are
 * disabled, and it plays a fallback when neither vanilla effect spawns. Most visuals then run only
 * when Visible is true: not headless and slash effects enabled. They draw with ArtStrokePool and
 * AttackBladePool, or emit particles through Particles, whose owner object destroys itself.
 * Directions are flattened to the horizontal by Flat before they build arcs. The axe methods pass
 * their visuals on to AxeArtFx without checking Visible here.
 */
using HarmonyLib;
using Jotunn.Managers;
using PRIRONOR.Visuals;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    internal static class WeaponArtLooks
    {
        internal static readonly Color Blood = new Color(0.9f, 0.08f, 0.06f, 1f);
        internal static readonly Color DarkBlood = new Color(0.45f, 0f, 0f, 1f);
        internal static readonly Color Violet = new Color(0.62f, 0.25f, 1f, 1f);
        internal static readonly Color Lilac = new Color(0.85f, 0.7f, 1f, 1f);
        internal static readonly Color Leaf = new Color(0.55f, 0.78f, 0.3f, 1f);
        internal static readonly Color Gold = new Color(1f, 0.82f, 0.2f, 1f);
        internal static readonly Color Azure = new Color(0.25f, 0.62f, 1f, 1f);
        internal static readonly Color Frost = new Color(0.75f, 0.92f, 1f, 1f);
        internal static readonly Color Dirt = new Color(0.42f, 0.3f, 0.2f, 0.95f);

        /// <summary>
        /// Reads the trail's private tip transform; BladePoint uses it before falling back to mesh
        /// bounds.
        /// </summary>
        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, Transform> CoatingTrailTip =
            AccessTools.FieldRefAccess<MeleeWeaponTrail, Transform>("_tip");

        /// <summary>
        /// Draws a cross that faces the camera. With size 0.5 the horizontal stroke is 1 m long and
        /// the vertical one 1.3 m.
        /// </summary>
        private static void Glint(Vector3 at, Color color, float size = 0.5f)
        {
            Vector3 right = CameraRight();
            ArtStrokePool.Line(at - right * size, at + right * size, color,
                0.1f, 0.16f, 0f);
            ArtStrokePool.Line(at - Vector3.up * size * 1.3f,
                at + Vector3.up * size * 1.3f, color, 0.1f, 0.16f, 0f);
        }

        /// <summary>
        /// Scatters count particles at random points on the from-to segment, each moved up to 0.25
        /// m at random. Rise is negated and passed as the gravity argument. Leaves switches to the
        /// leaf material and a larger size (0.24 instead of 0.16).
        /// </summary>
        private static void Residue(Vector3 from, Vector3 to, Color color, int count,
            bool leaves, float rise)
        {
            ParticleSystem pearls = Particles("MT_ArtResidue", color, 1.1f,
                leaves ? 0.24f : 0.16f, 40, -rise);
            pearls.GetComponent<ParticleSystemRenderer>().sharedMaterial =
                leaves ? SwordVisualResources.Leaf : SwordVisualResources.Shard;
            var main = pearls.main;
            // Each particle starts at a random angle and spins up to 2.5 radians per second either
            // way.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            var rotate = pearls.rotationOverLifetime;
            rotate.enabled = true;
            rotate.z = new ParticleSystem.MinMaxCurve(-2.5f, 2.5f);
            for (int i = 0; i < count; i++)
            {
                SwordVisualResources.Emit(pearls,
                    Vector3.Lerp(from, to, UnityEngine.Random.value)
                    + UnityEngine.Random.insideUnitSphere * 0.25f,
                    UnityEngine.Random.insideUnitSphere * 0.5f, 1);
            }
        }

        /// <summary>
        /// Rays are spaced evenly in the plane of camera right and world up, each jittered by up to
        /// 8 degrees; rays = 8 gives 45-degree steps. Each ray starts at 35% of size and reaches
        /// full size on even indices and 70% on odd ones.
        /// </summary>
        private static void ImpactFrame(Vector3 at, Color color, float size, int rays)
        {
            Vector3 right = CameraRight();
            for (int i = 0; i < rays; i++)
            {
                float angle = (i * 360f / rays + UnityEngine.Random.Range(-8f, 8f))
                    * Mathf.Deg2Rad;
                Vector3 axis = right * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle);
                float inner = size * 0.35f;
                float outer = size * (i % 2 == 0 ? 1f : 0.7f);
                ArtStrokePool.Line(at + axis * inner, at + axis * outer, color,
                    0.09f, 0.2f, 0.02f);
            }
        }

        private static Vector3 CameraRight()
        {
            var camera = Camera.main;
            // Without a main camera, world right is used so the strokes still have an axis.
            return camera != null ? camera.transform.right : Vector3.right;
        }

        private static void Sound(Vector3 at, string first, string fallback)
        {
            // This gate ignores SlashEffects, so sounds still play when the visuals are turned
            // off.
            if (GUIManager.IsHeadless() || !SwordPresentationConfig.AbilitySounds) return;
            // When SpawnFirst reports that neither named effect spawned, a generic sound is played
            // at the same point.
            if (!SwordVanillaFx.SpawnFirst(at, null, first, fallback)) SwordSonicAudio.Play(at);
        }

        private static Vector3 Flat(Vector3 direction)
        {
            direction.y = 0f;
            // Vectors shorter than about 0.032 m after dropping y (squared length 0.001 or less)
            // fall back to world forward, so arcs never get a zero axis.
            return direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
        }

        private static ParticleSystem Particles(
            string name, Color color, float lifetime, float size, int maximum, float gravity)
        {
            var owner = new GameObject(name);
            // The owner outlives the particle lifetime by 1.5 s; a 0.8 s lifetime is destroyed
            // after 2.3 s.
            UnityEngine.Object.Destroy(owner, lifetime + 1.5f);
            return SwordVisualResources.Particles(
                owner.transform, color, lifetime, size, maximum, gravity);
        }

        private static void Drops(Vector3 at, Vector3 forward, int count, float speed)
        {
            var blood = Particles("MT_AxeBlood", Blood, 0.8f, 0.15f, 32, 1.6f);
            for (int i = 0; i < count; i++)
            {
                // Each drop's velocity is forward times 0.4 to 1 of speed, plus a random part up
                // to half speed, plus half speed upward.
                SwordVisualResources.Emit(blood, at,
                    forward * UnityEngine.Random.Range(0.4f, 1f) * speed
                    + UnityEngine.Random.insideUnitSphere * speed * 0.5f
                    + Vector3.up * speed * 0.5f, 1);
            }
        }

        private static void Sparks(Vector3 at, Color color, int count, float speed)
        {
            var sparks = Particles("MT_ArtSparks", color, 0.35f, 0.12f, 24, 0f);
            for (int i = 0; i < count; i++)
            {
                // Sparks fly in uniformly random directions, all at the same speed.
                SwordVisualResources.Emit(sparks, at,
                    UnityEngine.Random.onUnitSphere * speed, 1);
            }
        }

        private static void Leaves(
            Vector3 at, Vector3 direction, float reach, int count)
        {
            var leaves = Particles("MT_ArtLeaves", Leaf, 1.1f, 0.28f, 32, 0.15f);
            leaves.GetComponent<ParticleSystemRenderer>().sharedMaterial =
                SwordVisualResources.Leaf;
            var main = leaves.main;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            for (int i = 0; i < count; i++)
            {
                // Leaves are spaced evenly from at towards direction; with reach 2 and count 8 the
                // steps are 0.25 m and the last leaf sits 1.75 m out.
                SwordVisualResources.Emit(leaves,
                    at + direction.normalized * (reach * i / count),
                    direction.normalized * UnityEngine.Random.Range(2f, 5f)
                    + UnityEngine.Random.insideUnitSphere * 1.2f, 1);
            }
        }

        /// <summary>
        /// Kind 2 is ice, 3 is ice and deep, 4 is deep, and any other value is neither. Ice plays
        /// water audio directly instead of going through Sound. Deep widens the air burst angle
        /// from 60 to 85, and leaves are emitted only when the kind is not ice.
        /// </summary>
        internal static void CoatingStrike(Humanoid actor, int kind)
        {
            Vector3 forward = Flat(actor.transform.forward);
            // If no blade point can be found, the point 1.3 m ahead of the actor's centre is used.
            Vector3 point = BladePoint(actor, actor.GetCenterPoint() + forward * 1.3f);
            bool ice = kind == 2 || kind == 3;
            bool deep = kind == 3 || kind == 4;
            if (ice) SwordWaterAudio.Play(point);
            else Sound(point, "sfx_atgeir_attack", "sfx_sword_swing");
            if (!Visible) return;
            PRIRONOR.Visuals.AirWarp.Burst(
                actor.GetCenterPoint(), forward, 3.5f, 0.35f, deep ? 85f : 60f, 0.7f);
            ElementalSlashView.Coating(actor, ice, deep);
            if (!ice) Leaves(point, forward + Vector3.up * 0.4f, 2f, 8);
        }
        /// <summary>
        /// First uses the weapon trail's tip transform, inactive children included. Otherwise it
        /// takes the first mesh filter's local bounds and chooses an axis: x when x is strictly the
        /// longest, otherwise z when z beats y, otherwise y. It returns the world point of the
        /// bounds centre plus the largest extent along that axis. Bounds of size (0.1, 1.2, 0.05)
        /// choose y and give a point 0.6 above the centre. With neither a trail tip nor a mesh, it
        /// returns fallback.
        /// </summary>
        internal static Vector3 BladePoint(Humanoid actor, Vector3 fallback)
        {
            var root = PRIRONOR.Weapons.UI.PreparedWeaponVisual.EquippedWeaponRoot(actor);
            var trail = root != null
                ? root.GetComponentInChildren<MeleeWeaponTrail>(true) : null;
            if (trail != null && CoatingTrailTip(trail) != null) return CoatingTrailTip(trail).position;
            var filter = root != null
                ? root.GetComponentInChildren<MeshFilter>(true) : null;
            if (filter == null || filter.sharedMesh == null) return fallback;
            Bounds bounds = filter.sharedMesh.bounds;
            Vector3 along = bounds.size.x > bounds.size.y && bounds.size.x > bounds.size.z
                ? Vector3.right
                : bounds.size.z > bounds.size.y ? Vector3.forward : Vector3.up;
            float radius = Mathf.Max(
                bounds.extents.x, Mathf.Max(bounds.extents.y, bounds.extents.z));
            return filter.transform.TransformPoint(bounds.center + along * radius);
        }
        /// <summary>
        /// Draws an arc from -65 to 65 degrees, centred 0.35 m behind the contact point. Its normal
        /// leans to one side, and reverse flips that side. The radius is size clamped to 0.3..1 and
        /// then multiplied by 0.65, so it runs from 0.195 to 0.65 m.
        /// </summary>
        internal static void DaggerContact(
            Vector3 point, Vector3 direction, Color color, float size, bool reverse)
        {
            if (!Visible) return;
            Vector3 along = Flat(direction);
            Vector3 lift = (Vector3.Cross(Vector3.up, along)
                * (reverse ? -1f : 1f) + Vector3.up * 0.65f).normalized;
            ArtStrokePool.Arc(point - along * 0.35f, lift, along,
                Mathf.Clamp(size, 0.3f, 1f) * 0.65f, -65f, 65f, color, 0.09f, 0.16f, 0f);
        }

        private static bool Visible =>
            !GUIManager.IsHeadless() && SwordPresentationConfig.SlashEffects;

        internal static void AxeCleave(
            Vector3 chest, Vector3 forward, float range, int side, bool finisher)
        {
            // A finisher asks for the sledge hit sound instead of the axe swing; both fall back to
            // the sword swing.
            Sound(chest, finisher ? "sfx_sledge_hit" : "sfx_axe_swing",
                "sfx_sword_swing");
            AxeArtFx.Cleave(chest, forward, range, side, finisher);
        }

        internal static void AxeWhirl(Vector3 feet, float range, int pulse)
        {
            Sound(feet + Vector3.up, "sfx_axe_swing", "sfx_sword_swing");
            AxeArtFx.Whirl(feet, range, pulse);
        }

        internal static void AxeThirst(Vector3 target, Vector3 caster, int beamIndex)
        {
            // Plays no sound; only the siphon visual between target and caster runs.
            AxeArtFx.ThirstSiphon(target, caster);
        }

        internal static void AxeThirstAbsorb(Vector3 feet)
        {
            Sound(feet + Vector3.up, "sfx_axe_swing", "sfx_sword_swing");
            AxeArtFx.ThirstAbsorb(feet);
        }

        internal static void AxeBoomerang(Vector3 start, Vector3 end, bool returning)
        {
            Sound(start, "sfx_axe_swing", "sfx_sword_swing");
            AxeArtFx.Boomerang(start, end, returning);
        }

        internal static void KnifeDance(Vector3 chest, Vector3 forward, float range, int pulse)
        {
            Sound(chest, "sfx_knife_swing", "sfx_sword_swing");
            if (!Visible) return;
            forward = Flat(forward);
            // Because y is zeroed first, this horizontal side axis is at right angles to forward,
            // so the two arcs lean to opposite sides.
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            ArtStrokePool.Arc(chest, (side + Vector3.up * 0.8f).normalized, forward,
                range, -180f, 180f, Violet, 0.22f, 0.45f);
            ArtStrokePool.Arc(chest, (-side + Vector3.up * 0.8f).normalized, forward,
                range, -180f, 180f, Lilac, 0.16f, 0.45f, 0.06f);
            Residue(chest + side * range, chest - side * range, Violet, 14, false, -0.25f);
        }

        internal static void KnifeFan(Vector3 chest, Vector3 forward, float range)
        {
            Sound(chest, "sfx_arrow_whoosh", "sfx_bow_fire");
            if (!Visible) return;
            forward = Flat(forward);
            // Five blades are spread from -25 to 25 degrees in 12.5-degree steps, and each starts
            // 0.035 s... 0.025 s later than the one before.
            for (int i = 0; i < 5; i++)
            {
                Vector3 direction = Quaternion.AngleAxis(Mathf.Lerp(-25f, 25f, i / 4f),
                    Vector3.up) * forward;
                Vector3 origin = chest + direction * 0.35f;
                Vector3 end = chest + direction * range;
                // A blade stops at the first obstacle its ray hits within range, so it does not
                // pass through walls.
                if (UnityEngine.Physics.Raycast(origin, direction, out RaycastHit hit,
                    range, WeaponArts.WeaponArtExecution.Obstacles,
                    QueryTriggerInteraction.Ignore)) end = hit.point;
                AttackBladePool.Project(origin, end, Violet, false, i * 0.025f);
            }
        }

        internal static void KnifeParry(Vector3 chest, Vector3 forward)
        {
            // No sound is played for the parry; only the guard blade, 0.55 m ahead of the chest.
            if (!Visible) return;
            AttackBladePool.Guard(
                chest + Flat(forward) * 0.55f, Vector3.up, Lilac, false, 0.4f);
        }

        internal static void AtgeirGale(Vector3 chest, Vector3 forward, float range)
        {
            Sound(chest, "sfx_wind_gust", "sfx_atgeir_attack");
            if (!Visible) return;
            forward = Flat(forward);
            // The lance runs from 0.6 m ahead of the chest to at least 1 m ahead, even when range
            // is smaller.
            ElementalLanceFx.Fire(chest + forward * 0.6f,
                chest + forward * Mathf.Max(1f, range), false, 42f, false);
            PRIRONOR.Visuals.AirWarp.Travel(chest, forward, range, 42f, 2f, 0.85f);
        }

        internal static void AtgeirMill(Vector3 chest, Vector3 forward, float range, int pulse)
        {
            Sound(chest, "sfx_atgeir_attack", "sfx_sword_swing");
            if (Visible) PRIRONOR.Visuals.AirWarp.Dome(chest, range, 0.35f, 0.7f);
        }

        internal static void AtgeirReap(Vector3 chest, Vector3 forward, float range, int pulse)
        {
            Sound(chest, "sfx_atgeir_attack", "sfx_sword_swing");
            if (!Visible) return;
            PRIRONOR.Visuals.AirWarp.Burst(chest, forward, range, 0.4f, 75f, 0.85f);
            forward = Flat(forward);
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            // Even pulses lean the arcs towards the actor's right and odd pulses towards the left,
            // so consecutive pulses alternate.
            float swing = pulse % 2 == 0 ? 1f : -1f;
            Vector3 centre = chest + Vector3.down * 0.7f;
            Vector3 lift = (side * swing + Vector3.up * 0.35f).normalized;
            ArtStrokePool.Arc(centre, lift, forward, range * 0.9f, -80f, 70f,
                Leaf, 0.6f, 0.36f);
            ArtStrokePool.Arc(centre, lift, forward, range * 0.7f, -60f, 50f,
                new Color(0.8f, 0.95f, 0.5f, 1f), 0.2f, 0.3f, 0.05f);
            Vector3 tip = centre + forward * range * 0.6f + Vector3.down * 0.35f;
            Leaves(tip, Vector3.up + side * swing, 2f, 8);
            PRIRONOR.Weapons.Clubs.ClubEarthFx.Debris(tip, 0.5f, 6);
            Residue(centre + forward * 0.5f, tip + Vector3.up * 1.2f, Leaf, 6, true, 0.1f);
        }

        internal static void AtgeirSweep(Vector3 feet, Vector3 forward, float range, int pass)
        {
            Sound(feet + Vector3.up, "sfx_atgeir_attack", "sfx_sword_swing");
            if (!Visible) return;
            PRIRONOR.Visuals.AirWarp.Burst(
                feet + Vector3.up * 0.7f, forward, range, 0.4f, 85f, 0.85f);
            forward = Flat(forward);
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            Vector3 centre = feet + Vector3.up * 0.9f;
            // Pass 0 sweeps from -120 to 120 degrees and any other pass sweeps back from 120 to
            // -120. The glint marks the starting end at 90% of range.
            float start = (pass == 0 ? -120f : 120f) * Mathf.Deg2Rad;
            Glint(centre + (forward * Mathf.Cos(start) + side * Mathf.Sin(start))
                * range * 0.9f, Color.white, 0.4f);
            float a = pass == 0 ? -120f : 120f;
            float b = -a;
            ArtStrokePool.Arc(centre, forward, side, range * 0.9f, a, b, Gold, 0.75f, 0.4f);
            ArtStrokePool.Arc(centre + Vector3.down * 0.2f, forward, side,
                range * 0.7f, a * 0.8f, b * 0.8f, new Color(1f, 0.95f, 0.65f, 1f),
                0.25f, 0.34f, 0.05f);
            ParticleSystem dust = Particles("MT_AtgeirSweepDust",
                new Color(0.85f, 0.75f, 0.5f, 0.55f), 1f, 0.7f, 24, -0.05f);
            Residue(centre - side * range * 0.8f, centre + side * range * 0.8f,
                Gold, 8, false, -0.05f);
            // Dividing by 11 puts the first and last of the 12 dust puffs exactly on the arc ends.
            for (int i = 0; i < 12; i++)
            {
                float angle = Mathf.Lerp(a, b, i / 11f) * Mathf.Deg2Rad;
                Vector3 outward = forward * Mathf.Cos(angle)
                    + side * Mathf.Sin(angle);
                SwordVisualResources.Emit(dust,
                    feet + outward * range * 0.8f + Vector3.up * 0.1f,
                    outward * 1.2f + Vector3.up * 0.4f, 1);
            }
        }

        internal static void SpearLunge(Vector3 start, Vector3 end)
        {
            Sound(start, "sfx_spear_throw", "sfx_dodge");
            // Visuals are skipped when start and end are within 0.1 m of each other.
            if (!Visible || (end - start).sqrMagnitude < 0.01f) return;
            AttackBladePool.Project(start, end, Azure, true);
        }

        internal static void SpearGuard(
            Vector3 chest, Vector3 forward, float range, int pulse)
        {
            Sound(chest, "sfx_spear_throw", "sfx_sword_swing");
            if (!Visible) return;
            Vector3 direction = Flat(forward);
            Vector3 tip = chest + direction * range;
            AttackBladePool.Project(chest + direction * 0.3f, tip, Azure, true);
        }

        internal static void SpearDragonRise(Vector3 feet)
        {
            Sound(feet, "sfx_dodge", "sfx_wind_gust");
            if (!Visible) return;
            ElementalSlashView.Rise(feet);
            PRIRONOR.Weapons.Clubs.ClubEarthFx.Debris(feet, 0.8f, 8);
            Residue(feet + Vector3.up * 0.5f, feet + Vector3.up * 3f, Frost, 10, false, 0.2f);
        }

        internal static void SpearDragonImpact(Vector3 feet, float range)
        {
            // The ray starts 1.2 m above the feet and is 3 m long, so it finds ground down to 1.8
            // m below them. The hit point is lifted 0.03 m along the surface normal.
            if (UnityEngine.Physics.Raycast(feet + Vector3.up * 1.2f, Vector3.down,
                out RaycastHit ground, 3f, WeaponArts.WeaponArtExecution.Obstacles,
                QueryTriggerInteraction.Ignore))
                feet = ground.point + ground.normal * 0.03f;
            // The impact view is shown before the Visible check, so it runs even when slash
            // effects are off or the game is headless.
            SpearDragonImpactView.Show(feet, range);
            Sound(feet, "sfx_sledge_hit", "sfx_spear_throw");
            if (!Visible) return;
            PRIRONOR.Weapons.Clubs.ClubEarthFx.Debris(feet, range * 0.45f, 6);
            GameCamera.instance?.AddShake(feet, 10f, 0.25f, false);
        }

        internal static void SpearVault(Vector3 chest, Vector3 forward, float range)
        {
            Sound(chest, "sfx_dodge", "sfx_spear_throw");
            if (!Visible) return;
            Vector3 direction = Flat(forward);
            AttackBladePool.Project(chest - direction * 0.5f, chest + direction * range,
                Azure, true);
            Vector3 leap = chest - Vector3.up * 1.05f + direction * 0.6f;
            Vector3 kick = (-direction + Vector3.up).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, direction);
            // Nine blades fan from spread -1 to 1 in steps of 0.25, turned up to 55 degrees about
            // the lunge direction. They are 2.2 m long in the middle and 1.1 m at the edges,
            // alternate colours, and are delayed by |spread| × 0.04 s.
            for (int i = 0; i < 9; i++)
            {
                float spread = (i / 8f) * 2f - 1f;
                Vector3 palm = Quaternion.AngleAxis(spread * 55f, direction) * kick;
                palm = (palm + side * spread * 0.35f).normalized;
                float length = Mathf.Lerp(2.2f, 1.1f, Mathf.Abs(spread));
                AttackBladePool.Project(leap, leap + palm * length,
                    i % 2 == 0 ? SwordBowWind.Green : SwordBowWind.Light,
                    true, Mathf.Abs(spread) * 0.04f);
            }
            SwordRingVisual.Shockwave(leap, Vector3.up, SwordBowWind.Green, 1.6f);
            SwordRingVisual.Shockwave(leap + kick * 0.6f, kick,
                SwordBowWind.Light, 1f);
            ElementalLanceFx.Fire(leap, leap + kick * 3.5f, false, 30f, false);
            SwordBowWind.Trail(leap, leap + kick * 3f, 48);
            SwordBowWind.Trail(leap - side * 0.8f, leap + side * 0.8f + Vector3.up * 0.3f, 24);
            // Three extra trails along the kick direction, turned -40, 0 and 40 degrees about the
            // lunge direction.
            for (int i = -1; i <= 1; i++)
                SwordBowWind.Trail(leap,
                    leap + Quaternion.AngleAxis(i * 40f, direction) * kick * 2.2f, 16);
            PRIRONOR.Weapons.Clubs.ClubEarthFx.Debris(leap, 0.9f, 5);
        }
    }
}
