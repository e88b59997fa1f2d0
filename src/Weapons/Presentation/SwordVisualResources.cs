using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Weapons.Presentation
{
    /// <summary>
    /// Recursos cacheados (materiales/texturas) para los efectos visuales de técnica. Los materiales
    /// de partícula se clonan de partículas del juego para heredar el shader correcto.
    /// </summary>
    internal static class SwordVisualResources
    {
        // Cuenta cada material creado en el perfilador.
        internal static Material Counted(Material material)
        {
            // Each material passes through here once at creation so the profiler count matches the
            // number of new Material calls; returns its argument unchanged.
            Runtime.SwordProfiler.CountMaterial();
            return material;
        }

        // Shader.Find no es gratis: se resuelve cada shader una sola vez.
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();

        internal static Shader FindShader(string name)
        {
            // A cached entry is checked against null as well, because a Unity shader that was
            // unloaded compares equal to null and must be looked up again.
            if (Shaders.TryGetValue(name, out Shader cached) && cached != null)
            {
                return cached;
            }

            cached = Shader.Find(name);
            // A failed lookup is not cached, so a shader that loads later can still be found on a
            // later call.
            if (cached != null)
            {
                Shaders[name] = cached;
            }

            return cached;
        }

        private static Material _slash;
        private static Material _particle;
        private static Material _line;
        private static bool _attempted;

        // Propiedades del shader PRIRONOR/Tajo. El ID se resuelve una vez.
        internal static readonly int Progress = Shader.PropertyToID("_Progress");
        internal static readonly int ColorId = Shader.PropertyToID("_Color");
        internal static readonly int ArcId = Shader.PropertyToID("_Arc");
        internal static readonly int Width = Shader.PropertyToID("_Width");
        internal static readonly int Trail = Shader.PropertyToID("_Trail");
        internal static readonly int Intensity = Shader.PropertyToID("_Intensity");
        internal static readonly int Radius = Shader.PropertyToID("_Radius");

        /// <summary>Máscara de obstáculos reutilizable: se crea una vez, no una por impacto.</summary>
        internal static readonly int Obstacles = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

        /// <summary>Material de tajo: mesh con PRIRONOR/Tajo, asset propio del mod.</summary>
        internal static Material SwordSlashVisual
        {
            get
            {
                // The bundle is asked only once; if the material is missing, every later call
                // returns null without retrying.
                if (!_attempted)
                {
                    _attempted = true;
                    _slash = SwordVisualBundle.Material("MT_Tajo");
                    if (_slash != null)
                    {
                        _slash.hideFlags = HideFlags.HideAndDontSave;
                    }
                }

                return _slash;
            }
        }

        private static Material _template;
        private static bool _templateAttempted;

        /// <summary>
        /// Material del juego con textura de partícula para CLONAR: el primero con textura que
        /// aparezca en los prefabs de la lista. Se busca una sola vez, cuando ya hay escena.
        /// </summary>
        private static Material Template()
        {
            if (_templateAttempted)
            {
                return _template;
            }

            // Prefabs can only be searched once the scene exists. Returning early without setting
            // the flag lets a later call try again.
            if (ZNetScene.instance == null)
            {
                return null;
            }

            // From here on the search happens only once: if none of the listed prefabs has a
            // textured particle material, later calls get null and CreateMaterial falls back to
            // its own shader.
            _templateAttempted = true;
            foreach (string name in new[]
            {
                "fx_fireball_staff_explosion",
                "vfx_Potion_health_medium",
                "fx_DvergerMage_Support_hit"
            })
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null)
                {
                    continue;
                }

                ParticleSystemRenderer[] renderers = prefab
                    .GetComponentsInChildren<ParticleSystemRenderer>(true);
                foreach (ParticleSystemRenderer renderer in renderers)
                {
                    // The first renderer whose shared material has a texture is used, so the order
                    // of the prefab names decides which shader is inherited.
                    if (renderer.sharedMaterial != null && renderer.sharedMaterial.mainTexture != null)
                    {
                        _template = renderer.sharedMaterial;
                        return _template;
                    }
                }
            }

            return null;
        }

        private static Material _water;
        private static Material _waterDroplet;
        private static Material _airRibbon;
        private static Material _leaf;
        private static Material _shard;
        private static Material _fletchingArrow;
        private static Material _fletchingPlus;

        // Un material del juego, clonado o aditivo de respaldo. La imagen sale de SwordVisualTextures.
        private static Material CreateMaterial(Texture2D texture)
        {
            Material template = Template();
            Material material;
            if (template != null)
            {
                // The game material is cloned, never modified, because the shared original is
                // still used by the game's own effects.
                material = Counted(new Material(template));
            }
            else
            {
                Shader shader = FindShader("Legacy Shaders/Particles/Additive")
                    ?? FindShader("Sprites/Default");
                if (shader == null)
                {
                    return null;
                }

                material = Counted(new Material(shader));
            }

            // The texture is replaced after cloning, so only the game's shader and settings are
            // inherited, not its image.
            material.mainTexture = texture;
            material.hideFlags = HideFlags.HideAndDontSave;
            if (material.HasProperty("_TintColor"))
            {
                // Mid-grey tint at half alpha, so the tint neither brightens nor darkens the
                // texture beyond what the shader does with its default.
                material.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            }

            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", Color.white);
            }

            return material;
        }

        /// <summary>Puntos: chispas de cada golpe y gotas del movimiento.</summary>
        internal static Material Particle =>
            _particle != null ? _particle : _particle = CreateMaterial(SwordVisualTextures.Point());

        /// <summary>Blanco: material de las estelas de LineRenderer.</summary>
        internal static Material Line =>
            _line != null ? _line : _line = CreateMaterial(Texture2D.whiteTexture);

        private static MaterialPropertyBlock _block;

        /// <summary>
        /// A single block is shared by every Paint call; Paint clears it before filling it, so
        /// values from one renderer do not leak into the next.
        /// </summary>
        internal static MaterialPropertyBlock Block => _block ?? (_block = new MaterialPropertyBlock());

        /// <summary>Mesh hijo con el shader de tajo, rotado a la trayectoria del ataque.</summary>
        internal static MeshRenderer Arc(Transform parent, string name)
        {
            if (SwordSlashVisual == null)
            {
                return null;
            }

            // With no slash material, Arc returns null before creating anything, so callers must
            // handle a null renderer.
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Collider collider = go.GetComponent<Collider>();
            // The collider is disabled first because Destroy only takes effect at the end of the
            // frame, and the quad must not collide before then.
            collider.enabled = false;
            UnityEngine.Object.Destroy(collider);
            go.name = name;
            go.transform.SetParent(parent, false);

            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = SwordSlashVisual;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return mr;
        }

        internal static void Paint(MeshRenderer mr, Color c, float progress, float arc, float thickness,
            float trail, float intensity, float radius = 0.45f)
        {
            if (mr == null)
            {
                return;
            }

            MaterialPropertyBlock block = Block;
            // Clear removes properties left from an earlier call, because the same block object is
            // reused.
            block.Clear();
            block.SetColor(ColorId, c);
            block.SetFloat(Progress, progress);
            block.SetFloat(ArcId, arc);
            block.SetFloat(Width, thickness);
            block.SetFloat(Trail, trail);
            block.SetFloat(Intensity, intensity);
            block.SetFloat(Radius, radius);
            // A property block keeps the shared slash material unchanged, so many arcs can use one
            // material with different values.
            mr.SetPropertyBlock(block);
        }

        /// <summary>Cinta del viento: alfa con curva de borde.</summary>
        internal static Material AirRibbon =>
            _airRibbon != null ? _airRibbon : _airRibbon = AlphaMaterial(SwordVisualTextures.Ribbon());

        /// <summary>Blanco translúcido: cola del agua.</summary>
        internal static Material Water =>
            _water != null ? _water : _water = AlphaMaterial(Texture2D.whiteTexture);

        /// <summary>La gota va sobre punto y no sobre blanco.</summary>
        internal static Material WaterDroplet =>
            _waterDroplet != null ? _waterDroplet : _waterDroplet = AlphaMaterial(SwordVisualTextures.Point());

        internal static Material Leaf =>
            _leaf != null ? _leaf : _leaf = AlphaMaterial(SwordVisualTextures.Leaf());

        internal static Material Shard =>
            _shard != null ? _shard : _shard = AlphaMaterial(SwordVisualTextures.Shard());

        /// <summary>Marca de flecha en la cuenta: cada glifo tiene su propio material.</summary>
        internal static Material FletchingArrow =>
            _fletchingArrow != null
                ? _fletchingArrow
                : _fletchingArrow = AlphaMaterial(SwordVisualTextures.ArrowGlyph());

        internal static Material FletchingPlus =>
            _fletchingPlus != null
                ? _fletchingPlus
                : _fletchingPlus = AlphaMaterial(SwordVisualTextures.PlusGlyph());

        // Los efectos del agua son cintas y gotas, no una masa aditiva.
        private static Material AlphaMaterial(Texture texture)
        {
            Shader shader = FindShader("Legacy Shaders/Particles/Alpha Blended")
                ?? FindShader("Sprites/Default");
            // These materials are not hidden from the scene like the cloned ones; they are only
            // kept from being unloaded as unused assets.
            return shader == null ? null : Counted(new Material(shader)
            {
                mainTexture = texture, hideFlags = HideFlags.DontUnloadUnusedAsset
            });
        }

        // Si está activo, cada estela nueva se marca como automática.
        internal static bool Automatic { get; set; }

        /// <summary>Estela sólida: una cinta hija del ataque.</summary>
        internal static LineRenderer NewLine(Transform parent, bool world, AnimationCurve width)
        {
            GameObject go = new GameObject("MT_LineaViento");
            go.transform.SetParent(parent, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            // A new line is marked automatic when the global flag is set or when any ancestor
            // already has the marker.
            if (parent != null && (Automatic ||
                parent.GetComponentInParent<AutomaticSlashMarker>() != null))
            {
                // The marker is added to the root only once, so later lines under the same root
                // are detected through GetComponentInParent.
                if (parent.root.GetComponent<AutomaticSlashMarker>() == null)
                {
                    parent.root.gameObject.AddComponent<AutomaticSlashMarker>();
                }

                go.AddComponent<AutomaticSlashLine>();
            }

            // All lines share the same white material; the colour comes from SetColor through the
            // line's start and end colours.
            lr.sharedMaterial = Line;
            lr.useWorldSpace = world;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.numCapVertices = 3;
            lr.widthCurve = width;
            // The line starts with no points, so it draws nothing until the weapon code fills in
            // positions.
            lr.positionCount = 0;
            return lr;
        }

        /// <summary>Cabeza de color y cola transparente: el recorrido se siente.</summary>
        internal static void SetColor(LineRenderer lr, Color c, float a)
        {
            // El extremo del corte se aclara hacia el blanco: la diferencia se ve sobre
            // cualquier fondo.
            lr.startColor = new Color(c.r, c.g, c.b, 0f);
            // The end is lightened 35 % toward white; for example, red (1, 0, 0) becomes (1, 0.35,
            // 0.35).
            lr.endColor = new Color(
                Mathf.Lerp(c.r, 1f, 0.35f),
                Mathf.Lerp(c.g, 1f, 0.35f),
                Mathf.Lerp(c.b, 1f, 0.35f), a);
        }

        /// <summary>Partículas locales que se emiten a mano con Emit.</summary>
        internal static ParticleSystem Particles(Transform parent, Color c, float lifetime,
            float size, int maximum, float gravity = 0f)
        {
            GameObject go = new GameObject("MT_TajoParticulas");
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared right after AddComponent, so it does not start
            // emitting by itself before it is configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = 5f;
            // Lifetime and size are chosen at random between 60 % and 100 % of the given value; a
            // lifetime of 0.5 gives 0.3 to 0.5 s.
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime * 0.6f, lifetime);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
            main.startColor = c;
            main.maxParticles = maximum;
            // World space keeps emitted particles where they appeared, even when the parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = gravity;

            ParticleSystem.EmissionModule emission = ps.emission;
            // A rate of zero, with the shape disabled, means particles only appear through Emit.
            emission.rateOverTime = 0f;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = false;

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(c, 0.25f),
                    new GradientColorKey(c, 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0.95f, 0f),
                    new GradientAlphaKey(0.6f, 0.5f),
                    new GradientAlphaKey(0f, 1f)
                });
            col.color = g;

            // Las partículas se encogen hasta un 30 % al final de su vida.
            ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = ps.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));

            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = Particle;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play();
            return ps;
        }

        /// <summary>Sobre el sistema que ya existe, y sin crear uno por dirección.</summary>
        internal static void Emit(ParticleSystem ps, Vector3 position, Vector3 velocity, int n = 1)
        {
            if (ps == null)
            {
                return;
            }

            // La posición y la velocidad van en los parámetros de emisión, sin tocar el estado
            // del sistema.
            ParticleSystem.EmitParams ep = new ParticleSystem.EmitParams
            {
                position = position,
                velocity = velocity,
                applyShapeToPosition = false
            };
            // n sets how many particles are emitted at this same position and velocity.
            ps.Emit(ep, n);
        }
    }

    /// <summary>Marca de la pieza: vive en su raíz, no en cada estela.</summary>
    internal class AutomaticSlashMarker : MonoBehaviour { }

    /// <summary>
    /// La estela hecha CON CÓDIGO (NewLine): atenúa el ancho y el alfa de los colores cada vez
    /// que el código del arma los cambia.
    /// </summary>
    internal class AutomaticSlashLine : MonoBehaviour
    {
        private LineRenderer _lr;
        private float _width = -1f;
        private Color _a, _b;

        private void Awake() => _lr = GetComponent<LineRenderer>();

        private void LateUpdate()
        {
            if (_lr == null)
            {
                return;
            }

            // The width is reduced only when it differs from the last value this component wrote,
            // so each new width is multiplied by 0.6 once, not on every frame.
            if (!Mathf.Approximately(_lr.widthMultiplier, _width))
            {
                // Reducing a value that has already been reduced leaves it unchanged, because the
                // result is stored in _width and compared on the next frame.
                _lr.widthMultiplier *= 0.6f;
                _width = _lr.widthMultiplier;
            }

            // El color se lee CADA cuadro: SetColor puede reescribirlo en cualquier momento, y
            // cada color nuevo se atenúa una sola vez.
            if (_lr.startColor != _a)
            {
                Color ca = _lr.startColor;
                // 0.55 of the incoming alpha: an end alpha of 1 ends up as 0.55.
                ca.a *= 0.55f;
                _lr.startColor = ca;
                _a = ca;
            }

            if (_lr.endColor != _b)
            {
                Color cb = _lr.endColor;
                cb.a *= 0.55f;
                _lr.endColor = cb;
                _b = cb;
            }
        }
    }

    /// <summary>Reproduce una función procedural a tiempos escalonados desde un objeto temporal.</summary>
    internal class SwordVisualSequence : MonoBehaviour
    {
        private readonly List<float> _times = new List<float>();
        private readonly List<Action> _actions = new List<Action>();
        private float _t;

        public static SwordVisualSequence Create()
        {
            GameObject go = new GameObject("MT_Secuencia");
            return go.AddComponent<SwordVisualSequence>();
        }

        public SwordVisualSequence At(float seconds, Action action)
        {
            _times.Add(seconds);
            _actions.Add(action);
            return this;
        }

        private void Update()
        {
            // Times are counted from the sequence's first Update, in scaled time, so pausing or
            // slowing time delays the actions.
            _t += Time.deltaTime;
            // for descendente: se extraen del final hacia el frente para no reordenar la lista en un while
            for (int i = _times.Count - 1; i >= 0; i--)
            {
                // Several actions can fire in the same frame; they run from the last one added to
                // the first, not in order of time.
                if (_t >= _times[i])
                {
                    Action a = _actions[i];
                    _times.RemoveAt(i);
                    _actions.RemoveAt(i);
                    // A failing action is logged and dropped, so it does not stop the other
                    // actions or keep the object alive.
                    try { a(); }
                    catch (Exception ex) { UnityEngine.Debug.LogWarning($"[PRIRONOR Espada] Visual de técnica: {ex.Message}"); }
                }
            }

            // The object is destroyed once all actions have run; a sequence created with no
            // actions is destroyed on its first Update.
            if (_times.Count == 0)
            {
                Destroy(gameObject);
            }
        }
    }
}
