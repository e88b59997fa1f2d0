/*
 * Animates short-lived rock fragments for club spell visuals and shares their meshes and stone
 * material. Each Spawn method returns early on a headless client or with slash effects off, clamps
 * its count and lays out start points around a center. It then rents a fragment and sets that
 * fragment's motion mode, timing and velocities. Each fragment's own Update keeps it hidden
 * through its delay, moves it by mode, and recycles it when its age reaches its lifetime. Rent
 * reuses queued fragments or builds new GameObjects, and Recycle deactivates them and keeps up to
 * 56, destroying extras. The same meshes and material also feed GravityRockField for the larger
 * gravity rock displays.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Presentation;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Weapons.Clubs
{
    internal sealed class ClubRockPool : MonoBehaviour
    {
        private const int MaxPoolSize = 56;
        /// <summary>
        /// One mesh per entry, picked by variant modulo the length, so with eight entries variant
        /// 10 uses the third.
        /// </summary>
        private static readonly string[] RockModels = new[] {
            "roca_gravedad_01",
            "roca_gravedad_02",
            "roca_gravedad_03",
            "roca_gravedad_04",
            "roca_gravedad_05",
            "roca_gravedad_06",
            "roca_gravedad_07",
            "roca_gravedad_08"
        };
        /// <summary>
        /// Shared by all fragments and holding only deactivated ones waiting for reuse.
        /// </summary>
        private static readonly Queue<ClubRockPool> Pool = new Queue<ClubRockPool>(MaxPoolSize);
        /// <summary>
        /// Null until EnsureMeshes first runs, then one entry per model name.
        /// </summary>
        private static Mesh[] _meshes;
        private static Material _stoneMaterial;

        /// <summary>
        /// Chosen by the spawn method and switched on every frame in Update.
        /// </summary>
        private enum MotionMode : byte
        {
            ConvergeToCenter,
            RollForwardFan,
            RingJump,
            ChasmLip,
            QuickPebble
        }

        private MotionMode _mode;
        /// <summary>
        /// Velocity is in metres per second and angular velocity in degrees per second, as
        /// Transform.Rotate expects.
        /// </summary>
        private Vector3 _origin, _target, _velocity, _angularVelocity;
        private Vector3 _baseScale;
        /// <summary>
        /// Age counts only after the delay runs out. Ground height is measured once at spawn for
        /// every mode except RollForwardFan.
        /// </summary>
        private float _age, _delay, _lifetime, _groundY;
        private MeshFilter _filter;
        private MeshRenderer _renderer;

        internal static Mesh GetRockMesh(int variant)
        {
            EnsureMeshes();
            // Mathf.Abs keeps negative variants in range, so -3 picks the same mesh as 3.
            return _meshes[Mathf.Abs(variant) % _meshes.Length];
        }

        internal static Material SharedStoneMaterial()
        {
            if (_stoneMaterial != null)
            {
                return _stoneMaterial;
            }
            // One shared runtime copy of the cracked-stone material is used by
            // every rock fragment.
            var crackedStone = ClubScorch.Template("MT_CrackedStone");
            if (crackedStone != null)
            {
                // DontUnloadUnusedAsset keeps the cached material alive when nothing renders it.
                _stoneMaterial = SwordVisualResources.Counted(new Material(crackedStone) { hideFlags = HideFlags.DontUnloadUnusedAsset });
                _stoneMaterial.SetColor("_HotColor", new Color(0.58f, 0.43f, 0.26f, 1f));
                _stoneMaterial.SetColor("_CoolColor", new Color(0.24f, 0.18f, 0.13f, 1f));
                _stoneMaterial.SetFloat("_Heat", 0.15f);
                return _stoneMaterial;
            }
            // The first shader found in this order is used when the cracked-stone template is
            // absent.
            var shader = SwordVisualResources.FindShader("Custom/Piece")
                         ?? SwordVisualResources.FindShader("Standard")
                         ?? SwordVisualResources.FindShader("Sprites/Default");
            _stoneMaterial = SwordVisualResources.Counted(new Material(shader)
            {
                color = new Color(0.42f, 0.33f, 0.23f, 1f),
                hideFlags = HideFlags.DontUnloadUnusedAsset
            });
            return _stoneMaterial;
        }

        /// <summary>
        /// Each read builds a fresh Color value.
        /// </summary>
        internal static Color OchreDustColor => new Color(0.62f, 0.48f, 0.31f, 0.65f);
        internal static Color DarkEarthColor => new Color(0.28f, 0.21f, 0.15f, 0.85f);

        internal static void SpawnConvergingRocks(Vector3 center, float radius, int count)
        {
            if (GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects)
            {
                return;
            }
            // Two rocks become 4, and twenty become 10.
            count = Mathf.Clamp(count, 4, 10);
            // One ground height at the center sets the start and end heights of every rock in this
            // burst.
            float groundY = GroundY(center);
            for (int i = 0; i < count; i++)
            {
                // Angles are spaced evenly with ±14° jitter, so eight rocks sit about 45° apart.
                float angle = (i * (360f / count) + UnityEngine.Random.Range(-14f, 14f)) * Mathf.Deg2Rad;
                float distance = radius * UnityEngine.Random.Range(0.55f, 0.95f);
                var origin = new Vector3(
                    center.x + Mathf.Cos(angle) * distance,
                    groundY + UnityEngine.Random.Range(0.35f, 1.35f),
                    center.z + Mathf.Sin(angle) * distance);
                // Every rock ends within a quarter metre of the center, just above ground.
                var target = new Vector3(
                    center.x + UnityEngine.Random.Range(-0.25f, 0.25f),
                    groundY + 0.18f,
                    center.z + UnityEngine.Random.Range(-0.25f, 0.25f));
                // Passing the loop index cycles through the meshes so neighbours differ.
                var rock = Rent(
                    variant: i,
                    position: origin,
                    rotation: UnityEngine.Random.rotation,
                    scale: Vector3.one * UnityEngine.Random.Range(0.26f, 0.46f));
                rock._mode = MotionMode.ConvergeToCenter;
                rock._origin = origin;
                rock._target = target;
                rock._delay = UnityEngine.Random.Range(0f, 0.06f);
                rock._lifetime = UnityEngine.Random.Range(0.38f, 0.52f);
                rock._groundY = groundY;
                // Tumbles at 320° per second about a random axis.
                rock._angularVelocity = UnityEngine.Random.onUnitSphere * 320f;
            }
        }

        internal static void SpawnRollingFanRocks(
            Vector3 origin,
            Vector3 forward,
            float radius,
            int count)
        {
            if (GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects)
            {
                return;
            }
            count = Mathf.Clamp(count, 5, 8);
            var flatForward = Vector3.ProjectOnPlane(forward, Vector3.up);
            // A forward vector that is almost vertical has no usable flat part, so world forward
            // is used instead.
            flatForward = flatForward.sqrMagnitude > 0.001f ? flatForward.normalized : Vector3.forward;
            float groundY = GroundY(origin);
            for (int i = 0; i < count; i++)
            {
                // t runs from -0.5 to 0.5, and times 62 this spreads the fan ±31°. Five rocks get
                // about -31, -15.5, 0, 15.5 and 31 degrees before jitter.
                float t = count > 1 ? (i / (float)(count - 1)) - 0.5f : 0f;
                var direction = Quaternion.AngleAxis(t * 62f + UnityEngine.Random.Range(-6f, 6f), Vector3.up)
                    * flatForward;
                var position = origin + direction * UnityEngine.Random.Range(0.5f, 1.1f);
                // Each start point is lifted 0.15 m above the ground measured beneath it.
                position.y = GroundY(position) + 0.15f;
                float distance = radius * UnityEngine.Random.Range(0.75f, 1.15f);
                var rock = Rent(
                    variant: i,
                    position: position,
                    rotation: UnityEngine.Random.rotation,
                    scale: new Vector3(
                        UnityEngine.Random.Range(0.28f, 0.44f),
                        UnityEngine.Random.Range(0.24f, 0.38f),
                        UnityEngine.Random.Range(0.28f, 0.44f)));
                rock._mode = MotionMode.RollForwardFan;
                rock._origin = position;
                rock._target = origin + direction * distance;
                // Horizontal speed is the distance over 0.52 s, so radius 4 at factor 1 gives
                // about 7.7 m/s, plus an upward kick of 2.4–3.8 m/s.
                rock._velocity = direction * (distance / 0.52f) + Vector3.up * UnityEngine.Random.Range(2.4f, 3.8f);
                rock._delay = UnityEngine.Random.Range(0f, 0.05f);
                rock._lifetime = UnityEngine.Random.Range(0.52f, 0.68f);
                rock._groundY = groundY;
                // The axis lies flat and across the travel direction, so world-space rotation
                // about it looks like rolling forward at 520° per second.
                rock._angularVelocity = Vector3.Cross(Vector3.up, direction) * 520f;
            }
        }

        internal static void SpawnRingJumpRocks(Vector3 center, float radius, float duration, int count)
        {
            if (GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects)
            {
                return;
            }
            count = Mathf.Clamp(count, 6, 12);
            for (int i = 0; i < count; i++)
            {
                float angle = (i * (360f / count) + UnityEngine.Random.Range(-10f, 10f)) * Mathf.Deg2Rad;
                // The same fraction sets both the ring distance and the launch delay.
                float t = UnityEngine.Random.Range(0.45f, 0.95f);
                float distance = radius * t;
                var position = center + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                float groundY = GroundY(position);
                // Starts 5 cm below ground so the rock appears to burst out.
                position.y = groundY - 0.05f;
                var rock = Rent(
                    variant: i,
                    position: position,
                    rotation: UnityEngine.Random.rotation,
                    scale: Vector3.one * UnityEngine.Random.Range(0.22f, 0.38f));
                rock._mode = MotionMode.RingJump;
                rock._origin = position;
                // Rocks farther out launch later, making an outward wave: at duration 1, t 0.45
                // waits 0.29 s and t 0.95 waits 0.62 s.
                rock._delay = duration * t * 0.65f;
                rock._lifetime = UnityEngine.Random.Range(0.42f, 0.56f);
                rock._groundY = groundY;
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                rock._velocity = outward * UnityEngine.Random.Range(1.2f, 2.2f) + Vector3.up * UnityEngine.Random.Range(3.6f, 5.2f);
                rock._angularVelocity = UnityEngine.Random.onUnitSphere * 360f;
            }
        }

        internal static void SpawnChasmRimRocks(Vector3 center, Vector3 forward, float length, float lifetime)
        {
            if (GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects)
            {
                return;
            }
            var along = Vector3.ProjectOnPlane(forward, Vector3.up);
            along = along.sqrMagnitude > 0.001f ? along.normalized : Vector3.forward;
            // A horizontal vector across the row, used to place the two sides.
            var across = Vector3.Cross(Vector3.up, along).normalized;
            const int perSide = 6;
            for (int i = 0; i < perSide; i++)
            {
                // t runs 0.083 to 0.917 across the six pairs, twelve rocks in all.
                float t = (i + 0.5f) / perSide;
                // The row reaches from about 0.27 lengths behind the center to 0.57 lengths ahead
                // of it.
                float offset = (t - 0.35f) * length;
                // Half-width grows from the ends toward the middle, peaking at 0.55 m where
                // sin(πt) is near 1.
                float halfWidth = Mathf.Lerp(0.32f, 0.55f, Mathf.Sin(t * Mathf.PI));
                for (int side = -1; side <= 1; side += 2)
                {
                    var position = center + along * offset + across * (side * halfWidth);
                    float groundY = GroundY(position);
                    position.y = groundY - 0.25f;
                    // The yaw and roll signs flip with the side, so each side's rocks tilt as
                    // mirror images.
                    var rotation = Quaternion.LookRotation(along, Vector3.up)
                        * Quaternion.Euler(UnityEngine.Random.Range(-18f, 18f), side * UnityEngine.Random.Range(15f, 35f), side * -28f);
                    var rock = Rent(
                        variant: i + (side > 0 ? 1 : 0),
                        position: position,
                        rotation: rotation,
                        scale: new Vector3(UnityEngine.Random.Range(0.32f, 0.48f), UnityEngine.Random.Range(0.45f, 0.72f), UnityEngine.Random.Range(0.36f, 0.54f)));
                    rock._mode = MotionMode.ChasmLip;
                    rock._origin = position;
                    rock._delay = t * 0.14f;
                    // The caller sets the lifetime, and Update starts sinking these rocks in its
                    // last 0.36 s.
                    rock._lifetime = lifetime;
                    rock._groundY = groundY;
                    rock._angularVelocity = Vector3.zero;
                }
            }
        }

        internal static void SpawnPulsePebbles(Vector3 center, float radius, int count)
        {
            if (GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects)
            {
                return;
            }
            count = Mathf.Clamp(count, 4, 6);
            float groundY = GroundY(center);
            for (int i = 0; i < count; i++)
            {
                float angle = (i * (360f / count) + UnityEngine.Random.Range(-15f, 15f)) * Mathf.Deg2Rad;
                float distance = radius * UnityEngine.Random.Range(0.3f, 0.75f);
                var position = new Vector3(center.x + Mathf.Cos(angle) * distance, groundY + 0.05f, center.z + Mathf.Sin(angle) * distance);
                var rock = Rent(
                    variant: i,
                    position: position,
                    rotation: UnityEngine.Random.rotation,
                    scale: Vector3.one * UnityEngine.Random.Range(0.18f, 0.28f));
                rock._mode = MotionMode.QuickPebble;
                rock._origin = position;
                // Even with no delay the rock stays hidden for one frame, because Rent disables
                // the renderer and Update's hidden branch must turn it back on.
                rock._delay = 0f;
                rock._lifetime = UnityEngine.Random.Range(0.30f, 0.40f);
                rock._groundY = groundY;
                // Thrown 1.4 m/s outward and 3.2–4.4 m/s upward.
                rock._velocity = new Vector3(Mathf.Cos(angle) * 1.4f, UnityEngine.Random.Range(3.2f, 4.4f), Mathf.Sin(angle) * 1.4f);
                rock._angularVelocity = UnityEngine.Random.onUnitSphere * 420f;
            }
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // While the renderer is off, age does not advance, so the lifetime starts counting
            // only once the rock is visible.
            if (_delay > 0f || (_renderer != null && !_renderer.enabled))
            {
                _delay -= dt;
                if (_delay <= 0f && _renderer != null)
                {
                    _renderer.enabled = true;
                }
                return;
            }

            _age += dt;
            if (_age >= _lifetime)
            {
                Recycle();
                return;
            }

            // Normalised age from 0 to 1 that drives each mode's curve.
            float u = Mathf.Clamp01(_age / _lifetime);
            switch (_mode)
            {
                case MotionMode.ConvergeToCenter:
                {
                    // Lift briefly, then ease into the center and sink.
                    float lift = Mathf.Sin(Mathf.Clamp01(u * 2.2f) * Mathf.PI) * 0.45f;
                    // Smoothstep easing moves the rock halfway to the target at u = 0.5. The lift
                    // arch ends at about u = 0.45, where u * 2.2 reaches 1.
                    float inward = u * u * (3f - 2f * u);
                    // Sinking starts at u = 0.68 and is squared. At u = 0.84 it is 0.5, which
                    // sinks the rock a quarter of scale.y*1.6+0.35.
                    float submerge = Mathf.Clamp01((u - 0.68f) / 0.32f);
                    var position = Vector3.Lerp(_origin, _target, inward);
                    position.y += lift - submerge * submerge * (_baseScale.y * 1.6f + 0.35f);
                    transform.position = position;
                    transform.Rotate(_angularVelocity * dt, Space.Self);
                    transform.localScale = _baseScale;
                    break;
                }
                case MotionMode.RollForwardFan:
                {
                    // Gravity here is 13.5 m/s², and the ground is raycast again every frame, so
                    // the rock follows the slopes it rolls over.
                    _velocity.y -= 13.5f * dt;
                    var position = transform.position + _velocity * dt;
                    // Bounce off the measured ground, then sink during the
                    // last third of the lifetime.
                    float submerge = Mathf.Clamp01((u - 0.68f) / 0.32f);
                    float submergeDepth = submerge * submerge * (_baseScale.y * 1.6f + 0.38f);
                    float floor = GroundY(position) + 0.14f - submergeDepth;
                    if (position.y < floor)
                    {
                        position.y = floor;
                        // Bounces happen only before sinking begins. Each bounce keeps 42% of the
                        // vertical speed and 82% of the horizontal, so a rock hitting at -5 m/s
                        // rebounds at 2.1 m/s.
                        if (submerge <= 0.01f)
                        {
                            _velocity.y = Mathf.Abs(_velocity.y) * 0.42f;
                            _velocity.x *= 0.82f;
                            _velocity.z *= 0.82f;
                        }
                    }
                    else if (submerge > 0f)
                    {
                        // Once sinking has started, the rock may not rise above the lowering
                        // floor.
                        position.y = Mathf.Min(position.y, floor);
                    }
                    transform.position = position;
                    transform.Rotate(_angularVelocity * dt, Space.World);
                    transform.localScale = _baseScale;
                    break;
                }
                case MotionMode.RingJump:
                case MotionMode.QuickPebble:
                {
                    // A stronger 16 m/s² gravity against the ground height cached at spawn.
                    _velocity.y -= 16f * dt;
                    var position = transform.position + _velocity * dt;
                    float submerge = Mathf.Clamp01((u - 0.68f) / 0.32f);
                    float floor = _groundY - submerge * submerge * (_baseScale.y * 1.6f + 0.35f);
                    if (position.y < floor || submerge > 0f)
                    {
                        position.y = Mathf.Min(position.y, floor);
                    }
                    transform.position = position;
                    transform.Rotate(_angularVelocity * dt, Space.Self);
                    transform.localScale = _baseScale;
                    break;
                }
                case MotionMode.ChasmLip:
                {
                    // They crest above the lip, then sink back.
                    float emergence = Mathf.Clamp01(_age / 0.14f);
                    // The rock rises over the first 0.14 s with an ease-out, then in the last 0.36
                    // s eases to -0.65 of its rise.
                    float submerge = Mathf.Clamp01((_age - (_lifetime - 0.36f)) / 0.36f);
                    float amount = Mathf.Lerp(1f - (1f - emergence) * (1f - emergence), -0.65f, submerge * submerge);
                    var position = _origin;
                    // At scale.y 0.6 the peak sits about 0.17 m above ground and the final height
                    // about 0.47 m below it.
                    position.y = _groundY - 0.22f + _baseScale.y * 0.65f * amount;
                    transform.position = position;
                    break;
                }
            }
        }

        private static ClubRockPool Rent(
            int variant,
            Vector3 position,
            Quaternion rotation,
            Vector3 scale)
        {
            EnsureMeshes();
            ClubRockPool rock = null;
            // Queued fragments that have been destroyed compare equal to null under Unity's
            // equality, so they are skipped until a live one or an empty queue.
            while (Pool.Count > 0 && rock == null)
            {
                rock = Pool.Dequeue();
            }
            if (rock == null)
            {
                // New fragments never cast or receive shadows.
                var go = new GameObject("MT_ClubRockFragment");
                rock = go.AddComponent<ClubRockPool>();
                rock._filter = go.AddComponent<MeshFilter>();
                rock._renderer = go.AddComponent<MeshRenderer>();
                rock._renderer.shadowCastingMode = ShadowCastingMode.Off;
                rock._renderer.receiveShadows = false;
            }

            rock._filter.sharedMesh = _meshes[Mathf.Abs(variant) % _meshes.Length];
            rock._renderer.sharedMaterial = SharedStoneMaterial();
            // Kept hidden so Update can reveal the rock after the delay that the caller sets once
            // Rent returns.
            rock._renderer.enabled = false;
            rock._baseScale = scale;
            rock._age = 0f;
            // Age and delay are reset here, and each spawn method sets the mode, timing and motion
            // fields its mode reads.
            rock._delay = 0f;
            var t = rock.transform;
            t.SetPositionAndRotation(position, rotation);
            t.localScale = scale;
            rock.gameObject.SetActive(true);
            return rock;
        }

        private void Recycle()
        {
            // Deactivated first so its Update stops while it waits in the queue.
            gameObject.SetActive(false);
            if (Pool.Count < MaxPoolSize)
            {
                Pool.Enqueue(this);
            }
            else
            {
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        internal static float GroundY(Vector3 point)
        {
            // The ray spans from 2.5 m above the point to 4.5 m below it and ignores triggers.
            // Without a hit the zone's ground height is used, or else the point's own height.
            if (Physics.Raycast(
                point + Vector3.up * 2.5f,
                Vector3.down,
                out var hit,
                7f,
                SwordVisualResources.Obstacles,
                QueryTriggerInteraction.Ignore))
            {
                return hit.point.y;
            }
            return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : point.y;
        }

        // Embedded rock models, with a generated low-poly rock for any model
        // that cannot be loaded.
        private static void EnsureMeshes()
        {
            if (_meshes != null)
            {
                return;
            }
            _meshes = new Mesh[RockModels.Length];
            var assembly = typeof(ClubRockPool).Assembly;
            for (int i = 0; i < RockModels.Length; i++)
            {
                // The index stays tied to the model name, and a model that fails to load is
                // replaced by a generated mesh seeded with that index.
                _meshes[i] = Sword.SwordEmbeddedModel.LoadGeometry(assembly, RockModels[i]) ?? BuildFacetedRockMesh(i);
            }
        }

        private static Mesh BuildFacetedRockMesh(int seed)
        {
            // Twelve base points around the origin, pushed to a rough radius below.
            var vertices = new[]
            {
                new Vector3(0f, 1f, 0f),   // 0 top
                new Vector3(0f, -0.85f, 0f), // 1 base
                new Vector3(1f, 0.2f, 0f),
                new Vector3(-1f, 0.15f, 0f),
                new Vector3(0f, 0.2f, 1f),
                new Vector3(0f, 0.15f, -1f),
                new Vector3(0.7f, 0.65f, 0.7f),
                new Vector3(-0.7f, 0.6f, 0.65f),
                new Vector3(0.65f, 0.55f, -0.7f),
                new Vector3(-0.65f, 0.65f, -0.65f),
                new Vector3(0.75f, -0.45f, 0.65f),
                new Vector3(-0.7f, -0.4f, -0.7f)
            };
            // Twenty triangles over the twelve points.
            var faces = new[,]
            {
                {0,6,7},{0,7,9},{0,9,8},{0,8,6},
                {4,6,2},{4,7,6},{4,3,7},{3,9,7},{3,5,9},{5,8,9},{5,2,8},{2,6,8},
                {1,10,4},{1,2,10},{1,5,2},{1,11,5},{1,3,11},{1,4,3},{10,6,4},{11,9,5}
            };
            int triangles = faces.GetLength(0);
            // Each triangle gets its own three vertices, so RecalculateNormals yields flat,
            // faceted shading.
            var meshVertices = new Vector3[triangles * 3];
            var meshUv = new Vector2[triangles * 3];
            var meshTriangles = new int[triangles * 3];
            for (int i = 0; i < vertices.Length; i++)
            {
                // Each point's radius is 0.85 ± 0.22, set by a sine of seed and index, so a given
                // seed always gives the same shape.
                float wobble = Mathf.Sin(((seed + 1) * 19.3f) + i * 7.1f) * 0.22f;
                var v = vertices[i].normalized * (0.85f + wobble);
                // Odd seeds make taller rocks, stretched 1.25 times in height.
                if (seed % 2 == 1)
                {
                    v.y *= 1.25f;
                }
                vertices[i] = v;
            }
            for (int f = 0; f < triangles; f++)
            {
                int i = f * 3;
                meshVertices[i] = vertices[faces[f, 0]];
                meshVertices[i + 1] = vertices[faces[f, 1]];
                meshVertices[i + 2] = vertices[faces[f, 2]];
                // All triangles share the same UV triangle.
                meshUv[i] = new Vector2(0f, 0f);
                meshUv[i + 1] = new Vector2(1f, 0f);
                meshUv[i + 2] = new Vector2(0.5f, 1f);
                meshTriangles[i] = i;
                meshTriangles[i + 1] = i + 1;
                meshTriangles[i + 2] = i + 2;
            }
            var mesh = new Mesh
            {
                name = "MT_LowPolyRock_" + seed,
                vertices = meshVertices,
                uv = meshUv,
                triangles = meshTriangles,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        internal static void PreloadGravityRocks()
        {
            if (GUIManager.IsHeadless())
            {
                return;
            }
            EnsureMeshes();
            // Passes the shared meshes and material to GravityRockField.
            GravityRockField.Initialize(_meshes, SharedStoneMaterial(), 96);
        }

        internal static void SpawnGravityRocks(
            Vector3 center,
            float radius,
            bool inward,
            float holdUntil)
        {
            if (GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects)
            {
                return;
            }
            // Makes sure the meshes and material exist before the field is shown.
            PreloadGravityRocks();
            GravityRockField.Show(
                center,
                radius,
                holdUntil > 0f ? holdUntil + 0.8f : 1.25f,
                inward ? GravityRockField.Motion.Pull : GravityRockField.Motion.Push,
                count: UnityEngine.Random.Range(10, 23),
                hold: holdUntil);
        }
    }
}
