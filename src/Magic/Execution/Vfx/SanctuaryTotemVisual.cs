/*
 * Builds a temporary sanctuary scene at a point: a stone totem made of primitives, green crystals,
 * a ring of drifting motes and expanding ground waves. Create either forwards the request through
 * ElementalVfxRpc and stops, or, when playing locally with custom effects on, spawns the object,
 * builds every piece and pre-allocates two wave renderers. Update drives everything from Time.time
 * against the stored start and end. A rise-in/fade-out factor scales the totem and fades the
 * shared crystal material, and waves are recycled from the pool once per second. Emission stops a
 * second before the end, the object destroys itself at the end, and OnDestroy releases every
 * material made through Mat.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Magic.Execution.Vfx
{
    /// <summary>
    /// Visual del Santuario de la Naturaleza: un tótem de piedra en el sitio, una corona de cristales
    /// verdes girando sobre él y los pulsos de su curación.
    /// </summary>
    public class SanctuaryTotemVisual : MonoBehaviour
    {
        /// <summary>
        /// Every material made through Mat, destroyed together in OnDestroy.
        /// </summary>
        private readonly List<Material> _mats = new List<Material>();
        /// <summary>
        /// Index 0 is the top crystal, which only spins; the rest are crown crystals that also bob.
        /// </summary>
        private readonly List<Transform> _cristales = new List<Transform>();
        private readonly List<LineRenderer> _ondas = new List<LineRenderer>();
        /// <summary>
        /// Start time of each wave, index-aligned with _ondas; Update derives a wave's progress
        /// from it.
        /// </summary>
        private readonly List<float> _ondaInicio = new List<float>();

        private Material _matFigura, _matOnda;
        private Transform _figura;
        private ParticleSystem _motas;
        /// <summary>
        /// _inicio and _fin are Time.time values; _siguienteOnda starts at 0, so the first wave
        /// fires on the first Update.
        /// </summary>
        private float _inicio, _fin, _radio, _siguienteOnda;
        private Shader _sh;

        private static readonly Color Verde = new Color(0.40f, 1.00f, 0.45f, 1f);
        private static readonly Color Piedra = new Color(0.36f, 0.36f, 0.33f, 1f);

        internal static void Create(Vector3 centro, float radio, float segundos)
        {
            // When ElementalVfxRpc.IsPlaying is false the parameters are forwarded through
            // ElementalVfxRpc and nothing is built here.
            if (!ElementalVfxRpc.IsPlaying)
            { ElementalVfxRpc.Send(ElementalVisual.SanctuaryTotem, centro, Vector3.zero, radio, segundos, 0f, 0f, default, default, "", default); return; }
            if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) return;

            Shader sh = MagicMaterials.FindShader("Sprites/Default");
            if (sh == null) return;

            SanctuaryTotemVisual v = new GameObject("MT_SanctuaryTotemVisual") { transform = { position = centro } }
                .AddComponent<SanctuaryTotemVisual>();
            v._sh = sh;
            v._radio = radio;
            v._inicio = Time.time;
            v._fin = Time.time + segundos;
            // Construir must run before Onda, because Onda assigns _matOnda, which Construir
            // creates.
            v.Construir();
            v.Onda();
            v.Onda();
            // The two waves are parked disabled so Update can recycle them. With one wave per
            // second, each lasting 1.4 s, at most two are live at once: waves started at 0 s and 1
            // s overlap until 1.4 s, and the slot freed then is ready for the wave at 2 s.
            for (int i = 0; i < v._ondas.Count; i++)
            { v._ondaInicio[i] = -99f; v._ondas[i].enabled = false; }
        }

        private Material Mat(Color c, int cola)
        {
            // Each call makes a new material, so pieces share a colour only when handed the same
            // instance. Render queues set the drawing order: stone 2450, crystals 3000, motes
            // 3050, waves 3100.
            Material m = MagicMaterials.Counted(new Material(_sh) { color = c, renderQueue = cola });
            _mats.Add(m);
            return m;
        }

        private Transform Pieza(PrimitiveType tipo, Vector3 pos, Vector3 escala, Material m, Transform padre = null)
        {
            GameObject go = GameObject.CreatePrimitive(tipo);
            Collider col = go.GetComponent<Collider>();
            // The primitive's collider is disabled at once because Destroy only takes effect at
            // the end of the frame, so the visual never collides.
            if (col != null) { col.enabled = false; Destroy(col); }
            // Pieces are parented to the root by default with local coordinates kept, so the
            // root's Y scale in Update squashes every piece.
            go.transform.SetParent(padre ?? transform, false);
            go.transform.localPosition = pos;
            go.transform.localScale = escala;
            Renderer r = go.GetComponent<Renderer>();
            // sharedMaterial keeps one material per colour, so recolouring _matFigura in Update
            // tints the top crystal, the figure and all five crown crystals at once.
            r.sharedMaterial = m;
            r.shadowCastingMode = ShadowCastingMode.Off;
            return go.transform;
        }

        private void Construir()
        {
            // Base y pilares del tótem
            Material piedra = Mat(Piedra, 2450);
            // Moss is the stone colour multiplied by 1.25, a lighter tone drawn in the same queue.
            Material musgo = Mat(Piedra * 1.25f, 2450);
            Pieza(PrimitiveType.Cube, new Vector3(0f, 0.12f, 0f), new Vector3(1.8f, 0.25f, 1.4f), piedra);
            Pieza(PrimitiveType.Cube, new Vector3(0f, 0.33f, 0f), new Vector3(1.4f, 0.18f, 1.05f), musgo);
            Pieza(PrimitiveType.Cube, new Vector3(-0.5f, 1.25f, 0f), new Vector3(0.3f, 1.7f, 0.4f), piedra);
            Pieza(PrimitiveType.Cube, new Vector3(0.5f, 1.25f, 0f), new Vector3(0.3f, 1.7f, 0.4f), piedra);
            Pieza(PrimitiveType.Cube, new Vector3(0f, 2.18f, 0f), new Vector3(1.45f, 0.22f, 0.55f), musgo);
            // Cristal de la cima y figura de cristal entre los pilares
            _matFigura = Mat(Verde, 3000);
            Transform tetra = Pieza(PrimitiveType.Cube, new Vector3(0f, 2.6f, 0f), new Vector3(0.22f, 0.45f, 0.22f), _matFigura);
            tetra.localRotation = Quaternion.Euler(0f, 45f, 0f);
            _cristales.Add(tetra);
            _figura = Pieza(PrimitiveType.Capsule, new Vector3(0f, 1.15f, 0f), new Vector3(0.38f, 0.62f, 0.30f), _matFigura);
            // Corona de cristales girando sobre el tótem
            for (int i = 0; i < 5; i++)
            {
                // Five crystals sit 72° apart on a 1.4 radius, with heights alternating between
                // 1.2 and 1.5 by parity; for i = 1 the angle is 72°, which gives roughly (0.43,
                // 1.5, 1.33).
                float ang = (i / 5f) * Mathf.PI * 2f;
                Transform cr = Pieza(PrimitiveType.Cube,
                    new Vector3(Mathf.Cos(ang) * 1.4f, 1.2f + 0.3f * (i % 2), Mathf.Sin(ang) * 1.4f),
                    new Vector3(0.12f, 0.32f, 0.12f), _matFigura);
                // The Y rotation equals the crystal's angle, so each one is turned to match its
                // place on the ring.
                cr.localRotation = Quaternion.Euler(20f, ang * Mathf.Rad2Deg, 15f);
                _cristales.Add(cr);
            }
            _matOnda = Mat(Verde, 3100);
            Motas();
        }

        private void Motas()
        {
            GameObject go = new GameObject("Motas");
            go.transform.SetParent(transform, false);
            _motas = go.AddComponent<ParticleSystem>();
            // The freshly added system is halted and emptied, so it is configured from a stopped
            // state before the Play at the end.
            _motas.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = _motas.main;
            main.loop = true;
            main.startLifetime = 2.2f;
            main.startSpeed = 0.9f;
            main.startSize = 0.09f;
            main.startColor = Verde;
            // An emission rate of 45 per second with a 2.2 s lifetime keeps about 99 motes alive,
            // under the 160 cap.
            main.maxParticles = 160;
            main.simulationSpace = ParticleSystemSimulationSpace.World;   // las motas quedan en el sitio
            ParticleSystem.EmissionModule em = _motas.emission;
            em.rateOverTime = 45f;
            ParticleSystem.ShapeModule sh = _motas.shape;
            sh.shapeType = ParticleSystemShapeType.Circle;
            sh.radius = _radio * 0.6f;
            // Rotating the circle -90° about X lays the emission ring flat on the ground, at 60%
            // of the healing radius.
            sh.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.ColorOverLifetimeModule col = _motas.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // Alpha rises to 0.9 over the first 20% of a mote's life and falls back to 0, while
            // the colour shifts halfway to white.
            g.SetKeys(
                new[] { new GradientColorKey(Verde, 0f), new GradientColorKey(Color.Lerp(Verde, Color.white, 0.5f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.2f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            ParticleSystemRenderer psr = _motas.GetComponent<ParticleSystemRenderer>();
            psr.sharedMaterial = Mat(Color.white, 3050);
            _motas.Play();
        }

        /// <summary>Añade al grupo un LineRenderer para una onda expansiva.</summary>
        private void Onda()
        {
            GameObject go = new GameObject("Onda");
            go.transform.SetParent(transform, false);
            LineRenderer l = go.AddComponent<LineRenderer>();
            l.sharedMaterial = _matOnda;
            l.useWorldSpace = false;
            l.loop = true;
            // The 48 points match the 48-step loop in Update that fills them each frame.
            l.positionCount = 48;
            l.numCapVertices = 0;
            l.shadowCastingMode = ShadowCastingMode.Off;
            _ondas.Add(l);
            // This keeps _ondaInicio index-aligned with _ondas; Create overwrites the value when
            // it parks the wave.
            _ondaInicio.Add(Time.time);
        }

        private void OnDestroy()
        {
            foreach (Material m in _mats)
                if (m != null) Destroy(m);
        }

        private void Update()
        {
            float t = Time.time;
            // k is the minimum of a 0.6 s rise-in and a 1 s fade-out. With segundos = 5, k is 0.5
            // at 0.3 s after the start, 1 in the middle and 0.25 at 0.25 s before the end; for
            // segundos under 1.6 it never reaches 1.
            float k = Mathf.Min(Mathf.Clamp01((t - _inicio) / 0.6f), Mathf.Clamp01((_fin - t) / 1f));

            // El tótem surge del suelo y se desvanece
            transform.localScale = new Vector3(1f, Mathf.Lerp(0.05f, 1f, k), 1f);

            // Capas giratorias: los cristales van y vienen
            float pulso = 0.75f + 0.25f * Mathf.Sin(t * 3f);
            // pulso swings between 0.5 and 1, so the colour factor runs from 1.0 to 1.2; the alpha
            // is then overwritten with k so the crystals fade with the totem.
            Color cl = Verde * (0.8f + 0.4f * pulso);
            cl.a = k;
            _matFigura.color = cl;
            for (int i = 0; i < _cristales.Count; i++)
            {
                Transform tr = _cristales[i];
                // Each crystal spins about the world Y axis through its own pivot at 60° per
                // second, so the crown crystals turn in place rather than orbiting.
                tr.Rotate(0f, 60f * Time.deltaTime, 0f, Space.World);
                // The top crystal stays at its height; crown crystals get a per-frame vertical
                // nudge that follows a sine phased by their index, so neighbours move out of step.
                if (i > 0)
                    tr.localPosition += Vector3.up * Mathf.Sin(t * 2f + i) * 0.003f;
            }

            // Onda expansiva cada segundo
            if (t < _fin - 0.8f && t >= _siguienteOnda)
            {
                _siguienteOnda = t + 1f;
                for (int i = 0; i < _ondas.Count; i++)
                    if (!_ondas[i].enabled)
                    { _ondaInicio[i] = t; _ondas[i].enabled = true; break; }
            }
            for (int i = _ondas.Count - 1; i >= 0; i--)
            {
                LineRenderer l = _ondas[i];
                if (!l.enabled) continue;
                // f is progress over 1.4 s. At f = 0.5 the ring is halfway from 0.8 to _radio,
                // 0.37 high (0.12 + 0.25) and 0.215 wide; once f reaches 1 the wave returns to the
                // pool.
                float f = (t - _ondaInicio[i]) / 1.4f;
                if (f >= 1f) { l.enabled = false; continue; }
                float r = Mathf.Lerp(0.8f, _radio, f);
                for (int s = 0; s < 48; s++)
                {
                    float ang = (s / 48f) * Mathf.PI * 2f;
                    l.SetPosition(s, new Vector3(Mathf.Cos(ang) * r, 0.12f + 0.25f * Mathf.Sin(f * Mathf.PI), Mathf.Sin(ang) * r));
                }
                l.widthMultiplier = Mathf.Lerp(0.35f, 0.08f, f);
                Color oc = Verde;
                // Alpha combines the totem's k with the wave's own fade, so waves also dim as the
                // totem sinks.
                oc.a = k * (1f - f) * 0.9f;
                l.startColor = l.endColor = oc;
            }

            // Emission stops one second before the end so the motes thin out while the totem
            // fades; checking isEmitting keeps Stop from being repeated every frame.
            if (t >= _fin - 1f && _motas.isEmitting) _motas.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (t >= _fin) Destroy(gameObject);
        }
    }
}
