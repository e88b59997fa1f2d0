using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    /// <summary>
    /// Electric aura around a character: a tube of lightning flipbooks
    /// around the body and bright sparks inside it. It removes itself when
    /// its duration ends, the character dies or it loses its parent.
    /// </summary>
    internal sealed class ElectricVisual : MonoBehaviour
    {
        [Header("Aspecto")]
        public Color color = new Color(0.35f, 0.75f, 1f, 1f);
        public float radius = 0.45f;
        public float height = 1.8f;
        public float duration = 2f;
        public bool loop = true;

        [Header("Texturas")]
        public Texture2D boltsTexture;   // 2x2 lightning flipbook
        public Texture2D sparkTexture;

        private Character _target;
        private float _age;

        /// <summary>
        /// Ends 0.5 s after its duration, when the character dies, when it is unparented, or if no
        /// Character was found by 0.1 s.
        /// </summary>
        private void Update()
        {
            _age += Time.deltaTime;
            // The effect ends after its duration, or with the character it belongs to.
            if (_age > duration + 0.5f ||
                (_target != null && _target.IsDead()) ||
                transform.parent == null || (_target == null && _age > 0.1f))
            {
                Destroy(gameObject);
            }
        }

        private readonly List<Material> _materials = new List<Material>(5);

        /// <summary>
        /// Each layer's material is created per effect, so it is destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            for (int i = 0; i < _materials.Count; ++i)
                if (_materials[i] != null) Destroy(_materials[i]);
            _materials.Clear();
        }

        private void Start()
        {
            // The target is looked up in Start, so the effect must be parented to the character
            // before its first frame.
            _target = GetComponentInParent<Character>();
            CreateBolts();
            CreateSparks();
        }

        /// <summary>
        /// Creates a particle layer under this object with the shared colour
        /// and its own material, which is destroyed with the effect.
        /// </summary>
        private ParticleSystem MakeSystem(string name, Texture2D tex,
                                          out ParticleSystemRenderer renderer)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped at once so it does not emit before it is configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            // The duration here is only the length of one loop. The object's lifetime is set in
            // Update.
            main.duration = duration;
            main.loop = loop;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;  // follows the target if it moves
            main.startColor = color;

            renderer = go.GetComponent<ParticleSystemRenderer>();
            Material mat = MagicMaterials.New(tex);                      // neutral: do not multiply
            renderer.sharedMaterial = mat;
            _materials.Add(mat);
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            return ps;
        }

        // ------------------ layer 1: lightning bolts ---------------------

        private void CreateBolts()
        {
            ParticleSystemRenderer r;
            ParticleSystem ps = MakeSystem("Bolts", boltsTexture, out r);

            // Short-lived, still bolts at random rotations.
            ParticleSystem.MainModule main = ps.main;
            // Lifetimes of 0.06–0.14 s at 28/s keep roughly 2–4 bolts alive at a time, well under
            // the cap of 20.
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.06f, 0.14f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.maxParticles = 20;

            var emission = ps.emission;
            emission.rateOverTime = 28f;

            // The shape of the tube: the bolts form a shell around the trunk
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.ConeVolume;
            shape.angle = 0f;                                 // no spread: a straight tube
            shape.radius = radius;
            shape.radiusThickness = 0f;                       // surface only, not the volume inside the trunk
            shape.length = height;
            shape.rotation = new Vector3(-90f, 0f, 0f);       // cone axis (Z) → world Y

            // Flipbook: each bolt shows one frame and keeps it
            var tsa = ps.textureSheetAnimation;
            tsa.enabled = true;
            tsa.numTilesX = 2;
            tsa.numTilesY = 2;
            // 3.99 rather than 4 keeps the random start frame within frames 0..3.
            tsa.startFrame = new ParticleSystem.MinMaxCurve(0f, 3.99f);   // one random frame out of the 4
            tsa.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
            tsa.cycleCount = 1;

            ps.Play();
        }

        // ------------------------ layer 2: sparks ------------------------

        private void CreateSparks()
        {
            ParticleSystemRenderer r;
            ParticleSystem ps = MakeSystem("Sparks", sparkTexture, out r);

            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.15f, 0.35f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.06f);   // small sparkles, not balloons
            // Overrides the colour set in MakeSystem for this layer only.
            main.startColor = Color.Lerp(color, Color.white, 0.6f);   // brighter than the bolts
            main.maxParticles = 40;

            var emission = ps.emission;
            emission.rateOverTime = 35f;

            // Volume inside the trunk: bright specks flashing randomly
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(radius * 2f, height * 0.9f, radius * 2f);
            // The box is centred at half height, so it spans the trunk from the feet up to 0.9 of
            // the height.
            shape.position = new Vector3(0f, height * 0.5f, 0f);

            ps.Play();
        }
    }

    /// <summary>
    /// Prepares hidden electric arcs from a point under an owner, to be shown
    /// later all at once.
    /// </summary>
    internal static class ElectricVisualSparks
    {
        /// <summary>
        /// Null entries stay in the array wherever SpawnLocal refused, e.g. headless or with
        /// effects off. Show skips them.
        /// </summary>
        internal static ElectricArcVisual[] Prepare(Transform owner, Vector3 point,
            Color color, int count, float size)
        {
            ElectricArcVisual[] arcs = new ElectricArcVisual[count];
            for (int i = 0; i < count; ++i)
            {
                arcs[i] = ElectricArcVisual.SpawnLocal(point, point +
                    Random.onUnitSphere * size, color, .12f, 300f);
                if (arcs[i] == null) continue;
                // The arc is parented keeping its world position. Its lines use world space, so
                // they do not follow the owner when it moves.
                arcs[i].transform.SetParent(owner, true);
                arcs[i].gameObject.SetActive(false);
            }
            return arcs;
        }

        internal static void Show(ElectricArcVisual[] arcs)
        {
            for (int i = 0; i < arcs.Length; ++i) if (arcs[i] != null) arcs[i].gameObject.SetActive(true);
        }
    }
}
