using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    /// <summary>
    /// Una nube de humo que se mantiene sobre una zona mientras dura, soltando bocanadas
    /// dentro de su radio.
    /// </summary>
    internal class SwordSmokeCloudVisual : MonoBehaviour
    {
        ParticleSystem _ps;
        Vector3 _center;
        float _radius;
        float _lifetime;
        float _age;
        float _interval;

        /// <summary>La nube en gris.</summary>
        public void Begin(Vector3 center, float radius, float lifetime)
        {
            // Semi-transparent grey; its alpha is overridden to 0.65 in the other overload anyway.
            Begin(center, radius, lifetime, new Color(0.55f, 0.55f, 0.6f, 0.8f));
        }

        /// <summary>La misma nube, del color indicado.</summary>
        public void Begin(Vector3 center, float radius, float lifetime, Color color)
        {
            _center = center;
            _radius = radius;
            _lifetime = lifetime;
            // Particle size grows with radius only above 2.5, where radius × 0.4 exceeds 1.
            _ps = SwordVisualResources.Particles(transform, color, 1.6f,
                                                 0.9f * Mathf.Max(1f, radius * 0.4f), 400, -0.05f);
            // La niebla es de vapor, no de lucecillas.
            _ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = SwordVisualResources.WaterDroplet;

            var m = _ps.main;
            color.a = 0.65f;
            m.startColor = color;


            // The 40 initial puffs fill the area at once instead of waiting for the timer.
            for (int i = 0; i < 40; i++)
                EmitPuff();

            // It lingers 2 s past lifetime so the last puffs can fade before the object goes.
            Destroy(gameObject, lifetime + 2f);
        }

        void EmitPuff()
        {
            // Points are uniform within a disc of the given radius, 0.2 to 1.8 above the centre.
            Vector2 ring = Random.insideUnitCircle * _radius;

            SwordVisualResources.Emit(_ps, _center + new Vector3(ring.x, Random.Range(0.2f, 1.8f), ring.y),
                Random.insideUnitSphere * 0.4f + Vector3.up * 0.3f, 1);
        }

        void Update()
        {
            _age += Time.deltaTime;
            if (_ps == null || _age > _lifetime)
                return;

            _interval -= Time.deltaTime;
            if (_interval > 0f)
                return;

            // After the initial burst, emission continues at 3 puffs every 0.05 s, about 60 per
            // second, until lifetime ends.
            _interval = 0.05f;
            for (int i = 0; i < 3; i++)
                EmitPuff();
        }
    }
}
