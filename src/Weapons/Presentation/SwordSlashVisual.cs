using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Weapons.Presentation
{
    /// <summary>
    /// El tajo: un quad con el material <c>MT_Tajo</c> que barre el frente, animado por
    /// su propiedad de progreso y teñido con el color del arma.
    /// </summary>
    internal class SwordSlashVisual : MonoBehaviour
    {
        static readonly int ProgressId = Shader.PropertyToID("_Progress");
        static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>El color de los tajos supersónicos.</summary>
        public static readonly Color Supersonic = new Color(0.75f, 0.9f, 1f);      // #C0E6FF

        /// <summary>El azul lunar.</summary>
        public static readonly Color Lunar = new Color(0.55f, 0.75f, 1f);

        /// <summary>El golpe de luz.</summary>
        public static readonly Color Light = new Color(1f, 0.85f, 0.35f);

        /// <summary>El tinte de naranja de los golpes inflamados.</summary>
        public static readonly Color Touki = new Color(1f, 0.6f, 0.15f);

        static Material _shared;
        static bool _attempted;

        MeshRenderer _renderer;
        MaterialPropertyBlock _properties;
        Color _color;
        float _t;
        float _duration;

        /// <summary>El tajo del ataque de la espada del jugador: nace a la altura de los hombros,
        /// un poco por delante, y recorre el frente.</summary>
        public static void Spawn(Player p, Color color, float size,
                                 float duration = 0.35f, float roll = 0f)
        {
            if (p == null)
                return;

            Vector3 fwd = p.transform.forward;
            SpawnAt(p.transform.position + Vector3.up * 1.1f + fwd * (size * 0.35f),
                    fwd, color, size, duration, roll);
        }

        /// <summary>El mismo tajo en un punto y una dirección concretos.</summary>
        public static void SpawnAt(Vector3 position, Vector3 fwd, Color color, float size,
                                   float duration = 0.35f, float roll = 0f)
        {
            if (!SwordPresentationConfig.SlashEffects)
                return;

            // The material lookup is retried while it is still null, so a bundle that loads later
            // is picked up.
            if (!_attempted || _shared == null)
            {
                _attempted = true;
                _shared = SwordVisualBundle.Material("MT_Tajo");
                if (_shared != null)
                    _shared.hideFlags = HideFlags.HideAndDontSave;
            }
            if (_shared == null)
                return;

            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Collider col = go.GetComponent<Collider>();
            // The collider is disabled before Destroy, because Destroy only takes effect at the
            // end of the frame.
            col.enabled = false;
            Destroy(col);
            go.name = "MT_Tajo";

            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = _shared;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;

            go.transform.position = position;
            // Roll turns the sweep plane around the forward axis; ProjectileCut uses ±45° for a
            // cross.
            go.transform.rotation = Quaternion.LookRotation(fwd, Vector3.up) *
                                    Quaternion.Euler(0f, 0f, roll) *
                                    Quaternion.Euler(70f, 0f, 0f); // se tumba en el plano por el que barre
            go.transform.localScale = new Vector3(size, size, 1f);

            var slash = go.AddComponent<SwordSlashVisual>();
            slash._renderer = mr;
            // A property block per slash lets every slash share one material while having its own
            // colour and progress.
            slash._properties = new MaterialPropertyBlock();
            slash._color = color;
            slash._duration = duration;

            slash.Apply(0f);
        }

        void Apply(float progress)
        {
            _properties.SetFloat(ProgressId, progress);
            _properties.SetColor(ColorId, _color);
            _renderer.SetPropertyBlock(_properties);
        }

        void Update()
        {
            _t += Time.deltaTime;
            // Progress is clamped so the last frame is drawn at exactly 1 before the object is
            // removed.
            Apply(Mathf.Clamp01(_t / _duration));
            if (_t >= _duration)
                Destroy(gameObject);
        }

    }
}
