/*
 * Registers two projectile prefabs cloned from the stock troll throw projectile, and supplies
 * their visuals and impact effect. The stone bullet hides the stock renderers and uses a custom
 * cone mesh. The cannon keeps the rock renderers and adds area damage. Heat is a float on the
 * projectile's ZDO under HeatKey: StoneBulletVisual reads it each frame for color, spin and
 * spirals, and OnImpact reads it to size the earth burst. AddVisual returns null until Register
 * has loaded the mesh.
 */
using System;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    /// <summary>
    /// Stone bullet: a cone-shaped projectile, and a stone cannon variant.
    /// </summary>
    internal static class StoneBullet
    {
        internal const string PrefabName = "MT_BalaPiedra";
        internal const string CannonPrefabName = "MT_CanonPiedra";
        internal const float Size = 0.55f;
        internal const float CannonScale = 1.6f;
        /// <summary>
        /// When GetDirectoryName returns null, the empty string makes this a relative path.
        /// </summary>
        private static string ModelPath => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(StoneBullet).Assembly.Location) ?? string.Empty, "Models", "bala_piedra_cono.obj");
        /// <summary>
        /// A stable hash, so every peer reads and writes the same ZDO key.
        /// </summary>
        internal static readonly int HeatKey = "MT_StoneHeat".GetStableHashCode();
        private static Mesh _mesh;
        private static Material[] _materials;
        private static Mesh _rockMesh;
        private static Material[] _rockMaterials;
        /// <summary>
        /// Set only after both prefabs are added. The early returns leave it false, so a later call
        /// tries again.
        /// </summary>
        private static bool _registered;
        internal static void Register()
        {
            if (_registered || PrefabManager.Instance == null) return;
            string path = ModelPath;
            _mesh = PRIRONOR.Magic.Equipment.MagicObjModel.Load(path, out var materialNames);
            if (_mesh == null) { UnityEngine.Debug.LogWarning("[PRIRONOR.Magic] Stone bullet model not found: " + path); return; }
            GameObject template = PrefabManager.Instance.GetPrefab("troll_throw_projectile");
            if (template == null) return;
            // The stock rock mesh and materials are kept for CreateRockVisual.
            MeshRenderer rockRenderer = template.GetComponentInChildren<MeshRenderer>(true);
            MeshFilter rockFilter = template.GetComponentInChildren<MeshFilter>(true);
            if (rockRenderer != null) _rockMaterials = rockRenderer.sharedMaterials;
            if (rockFilter != null) _rockMesh = rockFilter.sharedMesh;
            _materials = PRIRONOR.Magic.Equipment.MagicObjModel.Materials(materialNames, rockRenderer != null ? rockRenderer.sharedMaterial : null, System.IO.Path.ChangeExtension(path, ".mtl"));
            // Turns on emission so the _EmissionColor set per frame by StoneBulletVisual can glow.
            for (int i = 0; i < _materials.Length; ++i) _materials[i].EnableKeyword("_EMISSION");
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, template);
            // The stock renderers are turned off before the cone is added, so only the cone shows.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            Projectile projectile = prefab.GetComponent<Projectile>();
            // The bullet flies straight with no stock visual spin, because StoneBulletVisual spins
            // the cone itself. It has a 0.15 ray, no area damage, an 8 second life and nothing
            // spawned on hit.
            projectile.m_gravity = 0f;
            projectile.m_rotateVisual = 0f;
            projectile.m_rotateVisualY = 0f;
            projectile.m_rotateVisualZ = 0f;
            projectile.m_rayRadius = 0.15f;
            projectile.m_aoe = 0f;
            projectile.m_ttl = 8f;
            projectile.m_spawnOnHit = null;
            prefab.AddComponent<StoneBulletAir>();
            StoneBulletVisual visual = AddVisual(prefab.transform);
            if (visual != null) { visual.transform.localScale = Vector3.one * Size; projectile.m_visual = visual.gameObject; }
            PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(prefab, false));
            // Cloned from the template, not from the bullet, so the cannon has neither the cone
            // nor StoneBulletAir.
            GameObject cannon = PrefabManager.Instance.CreateClonedPrefab(CannonPrefabName, template);
            foreach (Renderer r in cannon.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
            Projectile cannonProjectile = cannon.GetComponent<Projectile>();
            cannonProjectile.m_gravity = 0f;
            cannonProjectile.m_rotateVisual = 160f;
            cannonProjectile.m_rotateVisualY = 80f;
            cannonProjectile.m_rotateVisualZ = 0f;
            // A wider 0.5 ray and a 3.5 area of effect set the cannon apart from the bullet.
            cannonProjectile.m_rayRadius = 0.5f;
            cannonProjectile.m_aoe = 3.5f;
            cannonProjectile.m_ttl = 8f;
            cannonProjectile.m_spawnOnHit = null;
            // When the template names no visual, the first mesh renderer's object is used.
            if (cannonProjectile.m_visual == null)
            {
                MeshRenderer rock = cannon.GetComponentInChildren<MeshRenderer>(true);
                if (rock != null) cannonProjectile.m_visual = rock.gameObject;
            }
            PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(cannon, false));
            _registered = true;
        }
        /// <summary>
        /// Every cone shares one mesh and one material array; per-cone color goes through a
        /// MaterialPropertyBlock.
        /// </summary>
        internal static StoneBulletVisual AddVisual(Transform parent = null)
        {
            if (_mesh == null) return null;
            GameObject visual = new GameObject("MT_StoneCone");
            visual.transform.SetParent(parent, false);
            // The MeshFilter and MeshRenderer must be added before StoneBulletVisual, whose Awake
            // looks up the Renderer.
            visual.AddComponent<MeshFilter>().sharedMesh = _mesh;
            visual.AddComponent<MeshRenderer>().sharedMaterials = _materials;
            return visual.AddComponent<StoneBulletVisual>();
        }
        internal static GameObject CreateRockVisual(Transform parent = null)
        {
            // Loads the rock mesh lazily when Register has not. The cannon prefab is the second
            // choice.
            if (_rockMesh == null && PrefabManager.Instance != null)
            {
                GameObject stock = PrefabManager.Instance.GetPrefab("troll_throw_projectile") ?? PrefabManager.Instance.GetPrefab(CannonPrefabName);
                if (stock != null)
                {
                    MeshFilter filter = stock.GetComponentInChildren<MeshFilter>(true);
                    MeshRenderer renderer = stock.GetComponentInChildren<MeshRenderer>(true);
                    if (filter != null) _rockMesh = filter.sharedMesh;
                    if (renderer != null) _rockMaterials = renderer.sharedMaterials;
                }
            }
            if (_rockMesh == null) return null;
            GameObject visual = new GameObject("MT_StoneCannonRock");
            visual.transform.SetParent(parent, false);
            visual.AddComponent<MeshFilter>().sharedMesh = _rockMesh;
            visual.AddComponent<MeshRenderer>().sharedMaterials = _rockMaterials;
            return visual;
        }
        internal static void OnImpact(Projectile projectile, Vector3 hitPoint)
        {
            // Heat is 0 without a valid network view.
            ZNetView view = projectile.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            float heat = zdo != null ? zdo.GetFloat(HeatKey, 0f) : 0f;
            // Heat 0 gives sizes 0.6 and 0.9, heat 0.5 gives 0.8 and 1.2, and heat 1 gives 1.0 and
            // 1.5.
            MagicParticles.Earth(hitPoint, 0.6f + 0.4f * heat, 0.9f + 0.6f * heat);
            if (heat > 0.8f) MagicFx.Visual("vfx_FireballHit", hitPoint, 0.35f);
        }
    }

    internal sealed class StoneBulletVisual : MonoBehaviour
    {
        /// <summary>
        /// Overwritten from the ZDO each frame when a valid view is found; otherwise it keeps
        /// whatever value it was given.
        /// </summary>
        public float Heat;
        public bool Spin;
        private Renderer _renderer;
        private MaterialPropertyBlock _properties;
        private ZNetView _view;
        private readonly LineRenderer[] _spirals = new LineRenderer[3];
        private Material _spiralMat;
        private void Awake()
        {
            _renderer = GetComponent<Renderer>();
            _properties = new MaterialPropertyBlock();
            _view = GetComponentInParent<ZNetView>();
            // Any spiral children already present, such as ones copied along with a cloned object,
            // are removed so exactly three are built.
            foreach (Transform child in transform)
                if (child.name.StartsWith("MT_StoneSpiral_", StringComparison.Ordinal)) Destroy(child.gameObject);
            // With custom effects off, _spiralMat stays null and Update stops after coloring the
            // cone.
            if (!MagicVfxSettings.CustomEffects) return;
            // One material shared by the three lines, owned here and destroyed in OnDestroy.
            _spiralMat = MagicMaterials.New(Texture2D.whiteTexture, new Color(1f, 1f, 1f, 0f));
            for (int b = 0; b < 3; ++b)
            {
                GameObject child = new GameObject("MT_StoneSpiral_" + b);
                child.transform.SetParent(transform, false);
                LineRenderer line = child.AddComponent<LineRenderer>();
                line.sharedMaterial = _spiralMat;
                line.useWorldSpace = false;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.enabled = false;
                line.widthMultiplier = 0f;
                line.positionCount = 24;
                for (int i = 0; i < 24; ++i)
                {
                    float t = i / 23f;
                    // The lines start 120° apart and each twists 1.2π (216°) along its length.
                    float angle = b * Mathf.PI * 2f / 3f + t * Mathf.PI * 1.2f;
                    float radius = Mathf.Lerp(0.42f, 0.18f, t);
                    // The point at i = 0 lies at radius 0.42 and z −0.7, and the point at i = 23
                    // at radius 0.18 and z 0.25, so the spiral narrows toward the front.
                    line.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, Mathf.Lerp(-0.7f, 0.25f, t)));
                }
                // The line is thin at both ends and 0.05 wide in the middle, before
                // widthMultiplier scales it.
                line.widthCurve = new AnimationCurve(new Keyframe(0f, 0.01f), new Keyframe(0.5f, 0.05f), new Keyframe(1f, 0.005f));
                _spirals[b] = line;
            }
        }
        private void OnDestroy()
        {
            if (_spiralMat != null) Destroy(_spiralMat);
        }
        private void Update()
        {
            if (_view != null && _view.IsValid()) Heat = _view.GetZDO().GetFloat(StoneBullet.HeatKey, 0f);
            // The cone spins only while parented or when Spin is set. Heat 0 turns it at 100°/s,
            // heat 0.5 at 950°/s and heat 1 at 1800°/s.
            if (transform.parent != null || Spin)
                transform.Rotate(0f, 0f, Mathf.Lerp(100f, 1800f, Heat) * Time.deltaTime, Space.Self);
            _properties.SetColor("_Color", Color.Lerp(new Color(0.36f, 0.33f, 0.29f), new Color(1f, 0.07f, 0.015f), Heat));
            _properties.SetColor("_EmissionColor", new Color(1f, 0.035f, 0.005f) * (Heat * 3f));
            // A property block recolors only this renderer and leaves the shared materials as they
            // are.
            _renderer.SetPropertyBlock(_properties);
            if (_spiralMat == null) return;
            Color spiral = Color.Lerp(new Color(0.85f, 0.78f, 0.65f), new Color(1f, 0.35f, 0.08f), Heat);
            // spiralT is 0 up to heat 0.02 and 1 from heat 0.4. The ease-out 1 − (1 − s)² turns
            // heat 0.21 (s = 0.5) into a visibility of 0.75.
            float spiralT = Mathf.InverseLerp(0.02f, 0.4f, Heat);
            float visibility = 1f - (1f - spiralT) * (1f - spiralT);
            // The alpha flickers between 0.85 and 1.0 of its base value.
            spiral.a = Mathf.Lerp(0.55f, 0.95f, Heat) * visibility * (0.85f + 0.15f * Mathf.Sin(Time.time * 20f));
            _spiralMat.color = spiral;
            if (_spiralMat.HasProperty("_TintColor")) _spiralMat.SetColor("_TintColor", spiral * 0.5f);
            float width = Mathf.Lerp(0.6f, 1.4f, Heat) * visibility;
            float scale = Mathf.Lerp(0.85f, 1.2f, Heat);
            for (int i = 0; i < _spirals.Length; ++i)
            {
                LineRenderer line = _spirals[i];
                if (line == null) continue;
                // Lines are hidden once visibility drops to 0.01 or below.
                line.enabled = visibility > 0.01f;
                line.widthMultiplier = width;
                // Only x and y scale, so the spiral widens around the flight axis without
                // stretching along it.
                line.transform.localScale = new Vector3(scale, scale, 1f);
            }
        }
    }

    internal sealed class StoneBulletAir : MonoBehaviour
    {
        private void Update()
        {
            // One burst and a trail, on the first frame only
            enabled = false;
            if (!MagicVfxSettings.CustomEffects) return;
            PRIRONOR.Visuals.AirWarp.Burst(transform.position, transform.forward, 2.5f, 0.3f, 50f, 0.8f);
            PRIRONOR.Visuals.AirWarp.Follow(transform, 8f, 0.75f, 0.65f);
        }
    }
}
