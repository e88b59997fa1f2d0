/*
 * Defines a networked, mineable rock built from a procedural column mesh and a material borrowed
 * from a game rock. Bind must run before Register, which reads the config and builds the prefab
 * once. Create then instantiates the prefab, applies scale and shape through Write, and can stamp
 * an expiry time. The owner stores scale, shape and position in the rock's ZDO; every peer reads
 * them in Start, non-owners keep following them in Update, and the owner removes the rock when the
 * expiry fires.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.WorldParity
{
    /// <summary>A synced world rock: deterministic column boulder, any player can mine it with the
    /// generic pickaxe rules (minimum tool tier), dusty on hit and when it breaks, then it drops
    /// stones. Texture density scales with the boulder so small rocks do not look like colossi.</summary>
    internal sealed class WorldRock : MonoBehaviour
    {
        internal const string PrefabName = "MT_Magic_WorldRock";
        private static Mesh _column;
        private static Mesh _spike;
        private static Material _material;
        private static bool _registered;
        private static ConfigEntry<bool> _earthEffect;
        /// <summary>
        /// Stable hashes name the ZDO fields for scale, spike shape and absolute expiry time, so
        /// every peer resolves the same keys.
        /// </summary>
        private static readonly int ScaleKey = StringExtensionMethods.GetStableHashCode("PRIRONOR.Magic.WorldRock.Scale");
        private static readonly int SpikeKey = StringExtensionMethods.GetStableHashCode("PRIRONOR.Magic.WorldRock.Spike");
        private static readonly int ExpiryKey = StringExtensionMethods.GetStableHashCode("PRIRONOR.Magic.WorldRock.Expires");

        internal static void Bind(ConfigFile config)
        {
            // The setting is read only inside Register, so a change takes effect on the next game
            // start; if Bind never ran, Register treats the setting as true.
            _earthEffect = config.Bind("Earth", "PillarEarthEffect", true, "When mining the Earth Pillar and Spears: true = dirt dust and sound; false = the game's rock effects. Requires restart.");
        }
        internal static void Register()
        {
            // Runs once, because _registered is set only at the very end; an early return for a
            // missing template leaves a later call free to retry.
            if (_registered || PrefabManager.Instance == null)
            {
                return;
            }
            BuildMeshes();
            // The template supplies the shared material and, if it has one, the hit and destroyed
            // effects.
            GameObject template = PrefabManager.Instance.GetPrefab("rock4_forest") ?? PrefabManager.Instance.GetPrefab("Rock_3");
            MeshRenderer templateRenderer = template != null ? template.GetComponentInChildren<MeshRenderer>(true) : null;
            if (templateRenderer == null || templateRenderer.sharedMaterial == null)
            {
                Debug.LogWarning("[PRIRONOR.Magic] WorldRock: no rock template, Earth Pillar and rock spells disabled.");
                return;
            }
            _material = templateRenderer.sharedMaterial;
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, false);
            // Strips whatever renderers, filters and colliders the empty prefab came with, so only
            // the column mesh added below draws and collides.
            foreach (Renderer old in prefab.GetComponentsInChildren<Renderer>(true))
            {
                UnityEngine.Object.DestroyImmediate(old);
            }
            foreach (MeshFilter old in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                UnityEngine.Object.DestroyImmediate(old);
            }
            foreach (Collider old in prefab.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(old);
            }
            ZNetView view = prefab.GetComponent<ZNetView>() ?? prefab.AddComponent<ZNetView>();
            view.m_persistent = true;
            prefab.AddComponent<MeshFilter>().sharedMesh = _column;
            MeshRenderer renderer = prefab.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _material;
            MeshCollider collider = prefab.AddComponent<MeshCollider>();
            collider.sharedMesh = _column;
            // The collider and the filter share the column mesh; Write and Start swap both
            // together, so the hit shape matches what is drawn.
            collider.convex = true;
            int layer = LayerMask.NameToLayer("static_solid");
            if (layer >= 0)
            {
                prefab.layer = layer;
            }
            Destructible destructible = prefab.AddComponent<Destructible>();
            // The rock has 120 health and takes only pickaxe damage, with every other damage type
            // immune; tool tier 0 lets any pickaxe mine it.
            destructible.m_health = 120f;
            destructible.m_minToolTier = 0;
            destructible.m_damages = new HitData.DamageModifiers
            {
                m_blunt = HitData.DamageModifier.Immune,
                m_slash = HitData.DamageModifier.Immune,
                m_pierce = HitData.DamageModifier.Immune,
                m_chop = HitData.DamageModifier.Immune,
                m_pickaxe = HitData.DamageModifier.Normal,
                m_fire = HitData.DamageModifier.Immune,
                m_frost = HitData.DamageModifier.Immune,
                m_lightning = HitData.DamageModifier.Immune,
                m_poison = HitData.DamageModifier.Immune,
                m_spirit = HitData.DamageModifier.Immune
            };
            Destructible basis = template.GetComponent<Destructible>();
            if (basis != null)
            {
                destructible.m_hitEffect = basis.m_hitEffect;
                destructible.m_destroyedEffect = basis.m_destroyedEffect;
            }
            // A null config entry counts as enabled. The pickaxe terrain-hit effect replaces the
            // template's rock effects only when it has prefabs, and the dust component is added
            // whenever the setting is on.
            if (_earthEffect == null || _earthEffect.Value)
            {
                // standard pickaxe hit-on-terrain effect (dirt chunks, dust, sound) on hit and on break.
                var effect = PrefabManager.Instance.GetPrefab("PickaxeAntler")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_hitTerrainEffect;
                if (effect != null && effect.m_effectPrefabs != null && effect.m_effectPrefabs.Length > 0)
                {
                    destructible.m_hitEffect = effect;
                    destructible.m_destroyedEffect = effect;
                }
                prefab.AddComponent<WorldRockDust>();
            }
            GameObject stone = PrefabManager.Instance.GetPrefab("Stone");
            if (stone != null)
            {
                DropOnDestroyed drop = prefab.AddComponent<DropOnDestroyed>();
                // One roll that always drops, giving a stack of 2 to 4 stones; without a Stone
                // prefab, the rock drops nothing.
                drop.m_dropWhenDestroyed = new DropTable { m_dropMin = 1, m_dropMax = 1, m_dropChance = 1f };
                drop.m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = stone, m_stackMin = 2, m_stackMax = 4, m_weight = 1f });
            }
            prefab.AddComponent<WorldRock>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            _registered = true;
        }
        internal static WorldRock Create(Vector3 position, Vector3 scale, bool spike, float seconds = 0f)
        {
            // Returns null when no prefab is found under PrefabName.
            GameObject prefab = MagicFx.Prefab(PrefabName);
            if (prefab == null)
            {
                return null;
            }
            WorldRock rock = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<WorldRock>();
            rock.Write(scale, spike);
            // The expiry is stored as absolute network time: now 500 s plus 30 gives 530. Start
            // runs after this method returns and turns that time into a local timer. seconds 0,
            // the default, stores nothing, so the rock lasts until it is mined.
            if (seconds > 0f && rock._view != null && rock._view.IsValid() && ZNet.instance != null)
            {
                rock._view.GetZDO().Set(ExpiryKey, (float)(ZNet.instance.GetTimeSeconds() + seconds));
            }
            return rock;
        }
        internal void Write(Vector3 scale, bool spike)
        {
            // The local scale, tiling and collision change for every caller, owner or not.
            transform.localScale = scale;
            ScaleTexture(scale);
            Mesh mesh = spike ? _spike : _column;
            _filter.sharedMesh = mesh;
            _collider.sharedMesh = mesh;
            // Only the owner writes the ZDO; other peers get the shape in Start and Update.
            if (_view != null && _view.IsValid() && _view.IsOwner())
            {
                _view.GetZDO().Set(ScaleKey, scale);
                _view.GetZDO().Set(SpikeKey, spike);
            }
        }
        internal void Place(Vector3 position, Vector3 scale)
        {
            // Skips pulses where nothing changed, so a pillar that does not move causes no ZDO
            // writes.
            if (transform.position == position && transform.localScale == scale)
            {
                return;
            }
            transform.position = position;
            Write(scale, false);
            if (_view != null && _view.IsValid() && _view.IsOwner())
            {
                // The position goes into the ZDO separately, because Write stores only scale and
                // shape.
                _view.GetZDO().SetPosition(position);
            }
        }
        private void Update()
        {
            // Non-owners follow the position, scale and shape the owner writes, since Place may
            // change them every pulse.
            if (_view == null || !_view.IsValid() || _view.IsOwner())
            {
                return;
            }
            ZDO zdo = _view.GetZDO();
            Vector3 position = zdo.GetPosition();
            if (transform.position != position)
            {
                transform.position = position;
            }
            Vector3 scale = zdo.GetVec3(ScaleKey, transform.localScale);
            bool spike = zdo.GetBool(SpikeKey);
            // Write is reused here, and as a non-owner it changes only local state; comparing the
            // mesh catches a shape change even when the scale stays the same.
            if (transform.localScale != scale || _filter.sharedMesh != (spike ? _spike : _column))
            {
                Write(scale, spike);
            }
        }
        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _filter = GetComponent<MeshFilter>();
            _collider = GetComponent<MeshCollider>();
            MeshRenderer renderer = GetComponent<MeshRenderer>();
            if (renderer != null && renderer.sharedMaterial != null)
            {
                // Each rock gets its own material copy, so ScaleTexture can set the tiling per
                // rock without touching the template's shared material; OnDestroy releases the
                // copy.
                renderer.sharedMaterial = _instanceMaterial = MagicMaterials.Counted(new Material(renderer.sharedMaterial));
            }
        }
        private Material _instanceMaterial;
        private ZNetView _view;
        private MeshFilter _filter;
        private MeshCollider _collider;
        private void ScaleTexture(Vector3 scale)
        {
            if (_instanceMaterial != null)
            {
                // Vertical tiling follows height over width, with the width floored at 0.3.
                // Example: pillar scale (2.6, 6.95, 2.6) gives (1, 2.67), and a rock 0.1 wide and
                // 1 tall gives 3.33 rather than 10.
                _instanceMaterial.mainTextureScale = new Vector2(1f, scale.y / Mathf.Max(0.3f, scale.x));
            }
        }
        private void OnDestroy()
        {
            if (_instanceMaterial != null)
            {
                UnityEngine.Object.Destroy(_instanceMaterial);
            }
            _instanceMaterial = null;
        }
        private void Start()
        {
            if (_view == null || !_view.IsValid())
            {
                return;
            }
            ZDO zdo = _view.GetZDO();
            // Reads the stored shape on every peer; a missing scale falls back to 1 on each axis.
            transform.localScale = zdo.GetVec3(ScaleKey, Vector3.one);
            ScaleTexture(transform.localScale);
            Mesh mesh = zdo.GetBool(SpikeKey) ? _spike : _column;
            _filter.sharedMesh = mesh;
            _collider.sharedMesh = mesh;
            float expiry = zdo.GetFloat(ExpiryKey, 0f);
            if (expiry > 0f && ZNet.instance != null)
            {
                // The remaining time comes from the network clock and is floored at 0.05 s, so a
                // rock loaded after its expiry goes almost at once. Example: expiry 530 and now
                // 527.5 give 2.5 s.
                Invoke(nameof(Expire), Mathf.Max(0.05f, expiry - (float)ZNet.instance.GetTimeSeconds()));
            }
        }
        private void Expire()
        {
            // Non-owners skip this, so only one peer destroys the networked object.
            if (_view != null && _view.IsValid() && _view.IsOwner() && ZNetScene.instance != null)
            {
                // Use ZNetScene.Destroy (destroys the ZNetView too).
                ZNetScene.instance.Destroy(gameObject);
            }
        }
        private void OnDisable()
        {
            CancelInvoke();
        }
        /// <summary>Deterministic noise column: bottom widens and the top is rough and uneven, so the
        /// rock reads as an outcrop rising from the ground rather than a rigid cylinder.</summary>
        private static void BuildMeshes()
        {
            // Both meshes are built once and shared, so a repeat call returns at once.
            if (_column != null)
            {
                return;
            }
            var vertices = new List<Vector3>(56);
            var triangles = new List<int>(324);
            // The fixed seed 7 gives the same jitter on every machine, so all peers build
            // identical shapes.
            var rng = new System.Random(7);
            // Six rings of 9 vertices run from y -0.5 to 0.5 in steps of 0.2. The base radius
            // narrows from 0.56 at the bottom to 0.46 at the top, and each vertex is scaled by a
            // random 0.85 to 1.15.
            for (int r = 0; r <= 5; r++)
            {
                float height = -0.5f + r / 5f;
                float baseRadius = Mathf.Lerp(0.56f, 0.46f, r / 5f);
                for (int s = 0; s < 9; s++)
                {
                    float angle = s * Mathf.PI * 2f / 9f;
                    float radius = baseRadius * (0.85f + 0.30f * (float)rng.NextDouble());
                    vertices.Add(new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius));
                }
            }
            // Each of the 5 bands between rings becomes 9 quads of two triangles, giving 90
            // triangles and 270 indices; (s + 1) % 9 closes each ring.
            for (int r = 0; r < 5; r++)
            {
                for (int s = 0; s < 9; s++)
                {
                    int a = r * 9 + s;
                    int b = r * 9 + (s + 1) % 9;
                    triangles.Add(a);
                    triangles.Add(a + 9);
                    triangles.Add(b);
                    triangles.Add(b);
                    triangles.Add(a + 9);
                    triangles.Add(b + 9);
                }
            }
            // The cap centres are indices 54 and 55, and index 45 starts the top ring. With 9 fan
            // triangles per cap, the totals are 56 vertices and 324 indices, matching the list
            // capacities.
            int top = vertices.Count;
            vertices.Add(Vector3.up * 0.5f);
            int bottom = vertices.Count;
            vertices.Add(Vector3.down * 0.5f);
            for (int s = 0; s < 9; s++)
            {
                triangles.Add(45 + s);
                triangles.Add(top);
                triangles.Add(45 + (s + 1) % 9);
                triangles.Add(s);
                triangles.Add((s + 1) % 9);
                triangles.Add(bottom);
            }
            var uv = new Vector2[vertices.Count];
            for (int i = 0; i < uv.Length; i++)
            {
                // u is the vertex angle mapped from -π..π to 0..1, and v is the height mapped to
                // 0..1.
                uv[i] = new Vector2(Mathf.Atan2(vertices[i].z, vertices[i].x) / (Mathf.PI * 2f) + 0.5f, vertices[i].y + 0.5f);
            }
            _column = new Mesh { name = "MT_Magic_Column" };
            _column.SetVertices(vertices);
            _column.SetTriangles(triangles, 0);
            _column.uv = uv;
            _column.RecalculateNormals();
            _column.RecalculateBounds();
            // the spike tapers to a point above a chunkier base.
            for (int i = 0; i < vertices.Count; i++)
            {
                Vector3 v = vertices[i];
                // The taper runs from 1 at the base to 0.05 at the tip; at y 0.1 it is 0.05 + 0.95
                // × 0.4 = 0.43. Triangles and UVs are reused, and the normals are recomputed for
                // the new shape.
                float taper = Mathf.Lerp(0.05f, 1f, 0.5f - v.y);
                vertices[i] = new Vector3(v.x * taper, v.y, v.z * taper);
            }
            _spike = new Mesh { name = "MT_Magic_Spike" };
            _spike.SetVertices(vertices);
            _spike.SetTriangles(triangles, 0);
            _spike.uv = uv;
            _spike.RecalculateNormals();
            _spike.RecalculateBounds();
        }
    }

    /// <summary>Dust when a world rock is struck: a brown mud puff on damage
    /// and a bigger cloud on break, gated by Earth Effect.</summary>
    internal sealed class WorldRockDust : MonoBehaviour
    {
        private void Start()
        {
            Destructible destructible = GetComponent<Destructible>();
            if (destructible == null)
            {
                return;
            }
            // The hit puff rises half the rock's height above its pivot, at most 1.5 m; the break
            // cloud is larger and sits at the pivot.
            destructible.m_onDamaged += () => MagicParticles.Earth(transform.position + Vector3.up * Mathf.Min(1.5f, transform.localScale.y * 0.5f), 0.6f, 0.6f);
            destructible.m_onDestroyed += () => MagicParticles.Earth(transform.position, 1.2f, 1.8f);
        }

    }
}
