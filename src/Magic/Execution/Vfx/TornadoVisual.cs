/*
 * Builds a self-running particle whirlwind and moves it around the scene. Create either passes the
 * request to ElementalVfxRpc.Send or builds a root object with two funnel layers (from Layer), a
 * ground disc (from Base) and, for fire, a flickering light. Every particle system goes into
 * _systems. Each frame, Update eases the root toward _destination; that target comes from Move, or
 * from timed drift steps when a drift vector was given. Once the duration is over, Update stops
 * emission, turns off the light and schedules the root for destruction.
 */
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{

    /// <summary>Remolino visual: embudo de partículas que giran alrededor del eje del emisor (orbital en Velocity Over Lifetime), con un disco arremolinado en la base y, en la variante de fuego, una luz parpadeante. Auto-destructivo: al acabar la duración deja de emitir y el GameObject entero cae a los 2 s.</summary>
    internal sealed class TornadoVisual : MonoBehaviour
    {

        /// <summary>
        /// Target that the root eases toward. Create sets it, Move replaces it, and the drift steps
        /// in Update overwrite it.
        /// </summary>
        private Vector3 _destination;
        /// <summary>
        /// Absolute time when emission stops. _started is the base time for counting drift steps.
        /// </summary>
        private float _ends;
        private float _started;
        private float _nextDrift;
        private Vector3 _origin;
        /// <summary>
        /// Offset per second of elapsed time. A near-zero vector (sqrMagnitude ≤ 0.001) turns drift
        /// off, which leaves Move in control of the position.
        /// </summary>
        private Vector3 _drift;
        private Light _light;
        /// <summary>
        /// Holds every particle system that Layer and Base create, so Update can stop them all in
        /// one pass.
        /// </summary>
        private readonly System.Collections.Generic.List<ParticleSystem> _systems
            = new System.Collections.Generic.List<ParticleSystem>(3);

        public static TornadoVisual Create(Vector3 position, float duration, bool fire, Vector3 drift = default)
        {
            if (!ElementalVfxRpc.IsPlaying)
            {
                // Replicated path: the visual is built elsewhere, and the component comes from the
                // returned object, or null if there is none.
                GameObject go = ElementalVfxRpc.Send(ElementalVisual.Tornado, position, drift,
                    duration, fire ? 1f : 0f);
                return go != null ? go.GetComponent<TornadoVisual>() : null;
            }
            // Returns null with no visuals, so callers must handle a missing tornado.
            if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) return null;
            GameObject root = new GameObject(fire ? "MT_RemolinoFuego" : "MT_Tornado");
            root.transform.position = position;
            TornadoVisual torn = root.AddComponent<TornadoVisual>();
            torn._destination = position;
            torn._origin = position;
            torn._drift = drift;
            torn._started = Time.time;
            // A duration of zero or less makes the first Update stop emission at once.
            torn._ends = Time.time + duration;
            Color coreA = fire
                ? new Color(1f, 0.55f, 0.1f, 0.85f)
                : new Color(0.92f, 0.95f, 1f, 0.45f);
            Color coreB = fire
                ? new Color(1f, 0.2f, 0.05f, 0.6f)
                : new Color(0.7f, 0.75f, 0.8f, 0.35f);
            // columna principal de viento con rayas: el cuerpo visible del embudo
            torn.Layer(root.transform, coreA, coreB, 0.6f, 1.6f, 120f, 3.2f, 1.2f, fire, false);
            // rayadura fina: cintas largas que giran rapido pegadas al eje
            torn.Layer(root.transform, coreA, coreA, 0.12f, 0.3f, 90f, 4.5f, 1.4f, true, true);
            // The base disc gets additive material only in the fire variant (Base passes its fire
            // flag to Mat).
            torn.Base(root.transform, fire ? new Color(1f, 0.45f, 0.1f, 0.8f) : new Color(0.85f, 0.85f, 0.8f, 0.5f), fire);
            if (fire)
            {
                torn._light = new GameObject("Light").AddComponent<Light>();
                torn._light.transform.SetParent(root.transform, false);
                torn._light.transform.localPosition = Vector3.up * 3f;
                torn._light.color = new Color(1f, 0.5f, 0.15f);
                torn._light.range = 12f;
                torn._light.intensity = 2.5f;
            }
            return torn;
        }

        /// <summary>
        /// Has no lasting effect while drift is active, because the next 0.5 s drift step replaces
        /// _destination.
        /// </summary>
        public void Move(Vector3 position)
        {
            _destination = position;
        }

        private void Update()
        {
            // deriva: el destino avanza a saltos cada 0.5s a lo largo de _drift, pegado al suelo
            if (_drift.sqrMagnitude > 0.001f && Time.time >= _nextDrift)
            {
                _nextDrift = Time.time + 0.5f;
                // Drift is quantized to 0.5 s steps and scaled by 1.5 per second. For example, at
                // 1.3 s elapsed, Floor(2.6) = 2, times 0.5 times 1.5 gives 1.5, so the target is
                // _origin + 1.5 × _drift.
                _destination = _origin + _drift
                    * ((Mathf.Floor((Time.time - _started) / 0.5f)) * 0.5f * 1.5f);
                // Only the height is snapped to 0.8 above the ground under the drifted point, so
                // the funnel follows the terrain.
                _destination.y = MagicFx.GroundY(_destination) + 0.8f;
            }
            // Each frame covers a fraction 4·deltaTime of the remaining gap, about 6.7% at 60 fps.
            // At deltaTime ≥ 0.25 the Lerp clamps and the root jumps straight to the target.
            transform.position = Vector3.Lerp(transform.position, _destination, Time.deltaTime * 4f);
            // Perlin noise keeps the flicker smooth, with intensity roughly between 2.2 and 2.8.
            if (_light != null) _light.intensity = 2.2f + 0.6f * Mathf.PerlinNoise(Time.time * 5f, 0f);
            if (Time.time >= _ends)
            {
                // StopEmitting lets particles that are already alive finish their lifetime during
                // the 2 s before the root is destroyed.
                foreach (ParticleSystem ps in _systems) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                if (_light != null) _light.enabled = false;
                Destroy(gameObject, 2f);
                // Disabling the component stops Update from running, so Destroy is not scheduled
                // again on every frame.
                enabled = false;
            }
        }

        internal static Material Mat(bool additive)
        {
            // All layers share the Dot texture. The only thing that varies is the additive flag.
            return MagicMaterials.Particles(additive, MagicMaterials.Dot(), 3100);
        }

        /// <summary>Fade de color (curva de alfa) para que las partículas no aparezcan ni desaparezcan de golpe.</summary>
        private static Gradient Fade(float peak)
        {
            Gradient gradient = new Gradient();
            // Alpha rises from 0 to full at the peak time, falls to 0.8 at 70% of the lifetime,
            // and reaches 0 at the end.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, peak), new GradientAlphaKey(0.8f, 0.7f), new GradientAlphaKey(0f, 1f) });
            return gradient;
        }

        private void Layer(Transform parent, Color a, Color b,
            float sizeMin, float sizeMax, float rate, float spin, float life, bool additive, bool stretch)
        {
            GameObject go = new GameObject("Embudo");
            go.transform.SetParent(parent, false);
            // Tilts the emitter so the cone's local +Z points straight up.
            go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            ParticleSystem particles = go.AddComponent<ParticleSystem>();
            _systems.Add(particles);
            // The new system is stopped and cleared before configuration. It only starts when Play
            // runs at the end.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            // partículas cortas y de baja velocidad: el embudo queda compacto y arremolinado
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.8f, life * 1.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(4f, 6f);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 600;
            ParticleSystem.EmissionModule em = particles.emission;
            em.rateOverTime = rate;
            ParticleSystem.ShapeModule sh = particles.shape;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = 35f;
            sh.radius = 0.25f;
            // giro orbital alrededor del eje del emisor
            ParticleSystem.VelocityOverLifetimeModule vel = particles.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            // Because simulation runs in local space, orbitalZ spins particles around the tilted
            // local Z axis, which is the vertical axis of the funnel.
            vel.orbitalZ = new ParticleSystem.MinMaxCurve(spin);
            ParticleSystem.SizeOverLifetimeModule size = particles.sizeOverLifetime;
            size.enabled = true;
            // Each particle grows from 0.4× to 1.6× its start size, so the funnel widens as
            // particles rise.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.4f), new Keyframe(1f, 1.6f)));
            ParticleSystem.ColorOverLifetimeModule col = particles.colorOverLifetime;
            col.enabled = true;
            col.color = Fade(0.15f);
            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = Mat(additive);
            // Only the thin streak layer uses stretched billboards, which draws the particles as
            // ribbons along their velocity.
            if (stretch)
            {
                renderer.renderMode = ParticleSystemRenderMode.Stretch;
                renderer.velocityScale = 0.12f;
                renderer.lengthScale = 2f;
            }
            particles.Play();
        }

        /// <summary>Disco arremolinado en el suelo que aspira hacia el centro del vórtice.</summary>
        private void Base(Transform parent, Color c, bool fire)
        {
            GameObject go = new GameObject("Base");
            go.transform.SetParent(parent, false);
            go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            ParticleSystem particles = go.AddComponent<ParticleSystem>();
            _systems.Add(particles);
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 0.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(fire ? 0.15f : 0.4f, fire ? 0.35f : 0.9f);
            main.startColor = c;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 300;
            ParticleSystem.EmissionModule em = particles.emission;
            em.rateOverTime = 60f;
            ParticleSystem.ShapeModule sh = particles.shape;
            sh.shapeType = ParticleSystemShapeType.Circle;
            // Particles spawn on a ring of radius 1.6 around the base.
            sh.radius = 1.6f;
            ParticleSystem.VelocityOverLifetimeModule vel = particles.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.orbitalZ = new ParticleSystem.MinMaxCurve(5f);
            vel.radial = new ParticleSystem.MinMaxCurve(-1f);   // adentro: el disco aspira
            ParticleSystem.ColorOverLifetimeModule col = particles.colorOverLifetime;
            col.enabled = true;
            col.color = Fade(0.2f);
            particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = Mat(fire);
            particles.Play();
        }
    }
}
