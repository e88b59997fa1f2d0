/*
 * Each frame, finds the model held in the local player's right hand and, while it is a focus item,
 * keeps a point light and a cloud of motes at its glowing tip. LateUpdate reads the configured
 * intensity, finds the held model through Harmony field accessors, tints toward the item's core
 * school or the active spell's school, and brightens during a cast and dims when idle. Centro
 * places the effect at a hand-measured offset, a detected crystal submesh or the mesh's farthest
 * region, caching computed centers per mesh. The light object is created on the first visible
 * frame and destroyed with the component.
 */
using HarmonyLib;
using PRIRONOR.Magic.Casting;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Kernel;
using UnityEngine;

namespace PRIRONOR.Magic.Equipment
{
    // Luz y motas de magia en la punta del instrumento que se sostiene. Vive en su
    // propio objeto, colocado en la punta de la malla del modelo en la mano.
    internal sealed class MagicTipLight : MonoBehaviour
    {
        /// <summary>
        /// Harmony accessors for non-public fields, built once and reused on every frame.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> VisEquipmentRef =
            AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightItemRef =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");

        // Centros medidos a mano, instrumento a instrumento.
        private static readonly System.Collections.Generic.Dictionary<string, Vector3> Gemas =
            new System.Collections.Generic.Dictionary<string, Vector3>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "baston_azurith", new Vector3(0.012f, 0.9f, 0.025f) },
            { "baston_ignivar", new Vector3(0f, 1.02f, 0f) },
            { "baculo_aqua_heartia_v3", new Vector3(0.005f, 0.9f, 0.007f) },
            { "baston_aurelia", new Vector3(0f, 1.06f, 0f) },
            { "baston_nihilum", new Vector3(0f, 0.96f, 0f) },
            { "baston_zefiria", new Vector3(0f, 1.04f, 0f) },
            { "baston_aprendiz", new Vector3(0f, 0.95f, 0f) },
            { "baston_adepto", new Vector3(0f, 0.98f, 0f) },
            { "baston_maestro", new Vector3(0f, 1.05f, 0f) },
            { "baston_archimago", new Vector3(0f, 1.08f, 0f) },
            { "varita_aprendiz", new Vector3(0f, 0.5f, 0f) }
        };
        /// <summary>
        /// Computed local-space centers, keyed by mesh object, so two meshes with the same name get
        /// separate entries.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Mesh, Vector3> MeshCenterCache =
            new System.Collections.Generic.Dictionary<Mesh, Vector3>();

        private GameObject _go;
        private Light _luz;
        private ParticleSystem _motas;
        /// <summary>
        /// Glow level moving between 0 and 1 toward the target; reset to 0 whenever hidden, so the
        /// light fades in again.
        /// </summary>
        private float _brillo;
        /// <summary>
        /// Blended toward the school color each frame rather than set outright.
        /// </summary>
        private Color _color = Color.white;

        private void Crear()
        {
            _go = new GameObject("MT_LuzPunta");
            // The light object is a scene root, not a child of the player; it survives scene loads
            // and OnDestroy removes it.
            DontDestroyOnLoad(_go);
            _luz = _go.AddComponent<Light>();
            _luz.type = LightType.Point;
            _luz.shadows = LightShadows.None;
            // Starting range only; LateUpdate overrides it on every visible frame.
            _luz.range = 2.5f;

            // Motas: pequeñas partículas que se desvanecen alrededor de la punta.
            var m = new GameObject("Motas");
            m.transform.SetParent(_go.transform, false);
            _motas = m.AddComponent<ParticleSystem>();
            // Settings are changed while the system is stopped; Play at the end starts emission.
            _motas.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _motas.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.07f);
            // Local simulation makes the motes move with the object, which is repositioned each
            // frame.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 60;
            var shape = _motas.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.04f;
            var col = _motas.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            // Alpha fades from 1 to 0 over each mote's life while the gradient color stays white,
            // so startColor alone sets the tint.
            g.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            m.GetComponent<ParticleSystemRenderer>().sharedMaterial = MagicMaterials.Particles(true, Texture2D.whiteTexture);
            _motas.Play();
        }

        /// <summary>
        /// Runs in LateUpdate so the tip position is read after this frame's animation has moved
        /// the hand.
        /// </summary>
        private void LateUpdate()
        {
            var p = Player.m_localPlayer;
            // La intensidad sale de la configuración local; 0 apaga la luz.
            float tipIntensity = MTMagicPlugin.Current != null && MTMagicPlugin.Current.TipLightIntensity != null
                ? MTMagicPlugin.Current.TipLightIntensity.Value : 1f;
            string prefab = null;
            // HeldModel is skipped when there is no local player or the intensity is 0 or below,
            // which hides the effect.
            var model = (p != null && tipIntensity > 0f) ? HeldModel(p, out prefab) : null;
            // A model in an inactive hierarchy also counts as not visible.
            bool visible = model != null && model.gameObject.activeInHierarchy;
            if (!visible)
            {
                // Hiding deactivates instead of destroying, so the light and particles are reused.
                if (_go != null && _go.activeSelf) _go.SetActive(false);
                _brillo = 0f;
                return;
            }
            // Created the first time the effect becomes visible.
            if (_go == null) Crear();
            if (!_go.activeSelf) _go.SetActive(true);

            MagicSchool tipSchool;
            // An item with a fixed core school uses it; otherwise the tip follows the active
            // spell's school, or Summoning when no spell is active.
            if (!MagicFocusRules.TryGetCore(prefab, out tipSchool)) tipSchool = GetCurrentSpellSchool();
            // Blend factor deltaTime×6: at 60 fps about 10% of the remaining gap closes each
            // frame.
            _color = Color.Lerp(_color, SchoolColor(tipSchool), Time.deltaTime * 6f);
            var cast = MTMagicPlugin.Current?.CastCtrl?.State;
            // Any non-idle cast phase targets full glow; idle holds 0.35.
            float target = cast != null && cast.Phase != CastPhase.Idle ? 1f : 0.35f;
            // Moves 2 units per second, so idle to full (0.35 to 1) takes about 0.33 s.
            _brillo = Mathf.MoveTowards(_brillo, target, Time.deltaTime * 2f);

            // ±8% sine pulse with a period of about 2.1 s.
            float pulse = 1f + 0.08f * Mathf.Sin(Time.time * 3f);
            _go.transform.position = Centro(model);
            _luz.color = _color;
            // Example: glow 0.35 and setting 1 at the pulse peak give 1.6×0.35×1.08 ≈ 0.60; the
            // range runs from 1.8 at zero glow to 3.5 at full.
            _luz.intensity = 1.6f * _brillo * tipIntensity * pulse;
            _luz.range = 1.8f + 1.7f * _brillo;

            var main = _motas.main;
            main.startColor = _color;
            var em = _motas.emission;
            // The rate ignores the pulse and caps the setting at 1: idle glow gives 6 + 30×0.35 =
            // 16.5 motes per second.
            em.rateOverTime = (6f + 30f * _brillo) * Mathf.Min(tipIntensity, 1f);
        }

        // El modelo 3D del ítem en la mano, si el bastón lo tiene activo.
        private static Transform HeldModel(Player p, out string prefab)
        {
            // prefab is set as soon as a drop prefab exists, so LateUpdate can look up a core
            // school.
            prefab = null;
            var item = p.GetCurrentWeapon();
            if (item?.m_dropPrefab == null) return null;
            prefab = item.m_dropPrefab.name;
            // Only items with a positive focus tier, or legendary ones, get the effect.
            if (MagicFocusRules.Tier(prefab) <= 0f && !MagicFocusRules.IsLegendary(prefab)) return null;
            var vis = VisEquipmentRef(p);
            var go = vis != null ? RightItemRef(vis) : null;
            if (go == null) return null;
            // Prefers the MT_Modelo child that MagicObjModel.ReplaceVisual adds; otherwise it uses
            // the held instance's root.
            return FindChild(go.transform, "MT_Modelo") ?? go.transform;
        }

        /// <summary>
        /// Depth-first, case-insensitive name search that includes t itself.
        /// </summary>
        private static Transform FindChild(Transform t, string name)
        {
            if (string.Equals(t.name, name, System.StringComparison.OrdinalIgnoreCase)) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var found = FindChild(t.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        private static MagicSchool GetCurrentSpellSchool()
        {
            var cast = MTMagicPlugin.Current?.CastCtrl?.State;
            if (cast != null && cast.ActiveSpell != null) return cast.ActiveSpell.School;
            return MagicSchool.Summoning;
        }

        private static Color SchoolColor(MagicSchool school)
        {
            switch (school)
            {
                case MagicSchool.Fire: return new Color(1f, 0.4f, 0.1f);
                case MagicSchool.Water: return new Color(0.2f, 0.65f, 1f);
                case MagicSchool.Earth: return new Color(0.85f, 0.65f, 0.35f);
                case MagicSchool.Wind: return new Color(0.45f, 0.95f, 0.7f);
                case MagicSchool.Healing: return new Color(0.3f, 1f, 0.45f);
                case MagicSchool.Barrier: return new Color(1f, 0.85f, 0.25f);
                case MagicSchool.Summoning: return new Color(0.75f, 0.4f, 1f);
                case MagicSchool.Gravity: return new Color(0.6f, 0.2f, 0.9f);
                default: return Color.white;
            }
        }

        // Centro de la pieza que se ilumina: el medido a mano si existe; si no, la
        // parte alta del submaterial de cristal (por nombre o por el color más
        // saturado y claro); si no hay ninguno, la punta geométrica de la malla.
        private static Vector3 Centro(Transform model)
        {
            // Without a mesh filter or mesh, the model's own position is used.
            var filter = model.GetComponent<MeshFilter>();
            var mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null) return model.position;
            Vector3 exact;
            // Hand-measured entries match by mesh name, which for meshes from MagicObjModel.Load
            // is the OBJ file name without extension.
            if (Gemas.TryGetValue(mesh.name, out exact)) return model.TransformPoint(exact);
            Vector3 c;
            if (!MeshCenterCache.TryGetValue(mesh, out c))
            {
                var verts = mesh.vertices;
                var renderer = model.GetComponent<MeshRenderer>();
                var mats = renderer != null ? renderer.sharedMaterials : null;
                int gema = -1;
                // A submaterial must score above 0.35: e.g. full saturation with value 0.5 scores
                // 1×0.75 = 0.75 and qualifies, while gray scores 0.
                float mejor = 0.35f;
                // Stops at the shorter of the material and submesh counts, so index i stays valid
                // for GetTriangles.
                for (int i = 0; mats != null && i < mats.Length && i < mesh.subMeshCount; i++)
                {
                    if (mats[i] == null) continue;
                    string n = mats[i].name.ToLowerInvariant();
                    bool cristal = n.Contains("cristal") || n.Contains("nucleo") || n.Contains("orbe") || n.Contains("gema");
                    // Materials without _Color are read as gray, which scores 0 unless the name
                    // matches.
                    Color id = mats[i].HasProperty("_Color") ? mats[i].color : Color.gray;
                    float hue, sat, val;
                    Color.RGBToHSV(id, out hue, out sat, out val);
                    // Un nombre de cristal gana siempre; si no, el color más saturado y claro.
                    float puntuacion = cristal ? 10f : sat * Mathf.Clamp01(val * 1.5f);
                    if (puntuacion > mejor) { mejor = puntuacion; gema = i; }
                }
                if (gema >= 0)
                {
                    // Two passes: the first finds the crystal's top, the second keeps vertices
                    // within 20% of the whole mesh height below that top and takes the center of
                    // their bounding box.
                    var indices = mesh.GetTriangles(gema);
                    Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
                    foreach (int vertex in indices) { min = Vector3.Min(min, verts[vertex]); max = Vector3.Max(max, verts[vertex]); }
                    // Example: crystal top at y = 1.0 and mesh height 1.2 give a cutoff of 0.76.
                    float alto = max.y - mesh.bounds.size.y * 0.20f;
                    min = Vector3.positiveInfinity; max = Vector3.negativeInfinity;
                    foreach (int vertex in indices)
                    {
                        if (verts[vertex].y < alto) continue;
                        min = Vector3.Min(min, verts[vertex]); max = Vector3.Max(max, verts[vertex]);
                    }
                    c = (min + max) * 0.5f;
                }
                else
                {
                    // Fallback: the vertex farthest from the local origin is taken as the tip, and
                    // every vertex whose projection on that direction reaches 88% of the tip's
                    // distance is averaged; a tip 1.0 m away keeps vertices from 0.88 m on.
                    Vector3 punta = Vector3.zero;
                    float maxDist = -1f;
                    foreach (var v in verts) if (v.sqrMagnitude > maxDist) { maxDist = v.sqrMagnitude; punta = v; }
                    Vector3 dir = punta.normalized;
                    float threshold = Vector3.Dot(punta, dir);
                    Vector3 sum = Vector3.zero;
                    int n = 0;
                    foreach (var v in verts)
                        if (Vector3.Dot(v, dir) >= threshold * 0.88f) { sum += v; n++; }
                    // The tip itself always qualifies, so n is at least 1 for any non-empty mesh;
                    // an empty mesh yields zero.
                    c = n > 0 ? sum / n : punta;
                }
                // Stored in mesh-local space; TransformPoint applies the model's current pose
                // every frame.
                MeshCenterCache[mesh] = c;
            }
            return model.TransformPoint(c);
        }

        /// <summary>
        /// Destroys the separate root light object, which DontDestroyOnLoad would otherwise keep
        /// alive.
        /// </summary>
        private void OnDestroy()
        {
            if (_go != null) { Destroy(_go); _go = null; }
        }
    }
}
