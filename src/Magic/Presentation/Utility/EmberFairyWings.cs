/*
 * Builds two mirrored flame wings under this object and flaps them every frame. Initialize must
 * run first: for each side it creates a looped LineRenderer outline and a scaled copy of the given
 * core object with retuned particle systems. Animate then turns the whole object toward the
 * horizontal velocity and swings each wing on a sine cycle.
 */
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;

namespace PRIRONOR.Magic.Presentation.Utility;
internal sealed class EmberFairyWings : MonoBehaviour
{
    /// <summary>
    /// Index 0 is the left wing (direction −1) and index 1 is the right wing (+1).
    /// </summary>
    private readonly Transform[] _wings = new Transform[2];
    private Vector3 _heading;

    internal void Initialize(GameObject core, Vector3 heading)
    {
        _heading = heading;
        Material orangeSoft = MagicMaterials.Particles(true, MagicMaterials.Dot());
        for (int side = 0; side < 2; side++)
        {
            float direction = side == 0 ? -1f : 1f;
            GameObject wing = new(side == 0 ? "LeftFlameWing" : "RightFlameWing");
            wing.transform.SetParent(transform, false);
            _wings[side] = wing.transform;

            // A closed contour in the local XY plane makes it read as a wing from every angle.
            LineRenderer membrane = wing.AddComponent<LineRenderer>();
            membrane.sharedMaterial = orangeSoft;
            membrane.useWorldSpace = false;
            membrane.loop = true;
            membrane.positionCount = 32;
            membrane.startWidth = membrane.endWidth = .009f;
            membrane.startColor = new Color(1f, .68f, .12f, .65f);
            membrane.endColor = new Color(1f, .30f, .025f, .10f);
            membrane.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            membrane.receiveShadows = false;
            for (int i = 0; i < membrane.positionCount; i++)
            {
                // The divisor is positionCount − 1, so point 0 sits at phase 0 and point 31 at 2π,
                // the same spot, and the looped contour closes cleanly. The upper lobe (phase < π)
                // is full width and the lower lobe 0.62 of it. At phase π/2 a point lands at x
                // 0.25, y 0.225; at 3π/2 it lands at x 0.155, y −0.175.
                float phase = (float)i / (membrane.positionCount - 1) * Mathf.PI * 2f;
                float width = phase < Mathf.PI ? 1f : .62f;
                float x = Mathf.Sin(phase) * Mathf.Sin(phase) * .25f * width;
                float y = Mathf.Sin(phase) * .2f + .025f;
                membrane.SetPosition(i, new Vector3(direction * x, y, Mathf.Sin(phase * 2f) * .018f));
            }

            // Reuse the native one-off Cinder Blaze particle asset for
            // each fluttering crest. No mage core or body-flame effect is created.
            GameObject crest = Object.Instantiate(core, wing.transform, false);
            crest.name = "NativeWingFlame";
            crest.transform.localPosition = new Vector3(direction * .14f, .07f, 0f);
            crest.transform.localRotation = Quaternion.Euler(0f, 0f, -direction * 40f);
            crest.transform.localScale = new Vector3(.09f, .2f, .06f);
            var particles = crest.GetComponentsInChildren<ParticleSystem>(true);
            for (int p = 0; p < particles.Length; p++)
            {
                // Each system is stopped and cleared before its settings change, and restarts when
                // the crest is activated below.
                particles[p].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = particles[p].main;
                main.maxParticles = 12;
                main.startColor = new Color(1f, .45f, .06f, .75f);
                var emission = particles[p].emission;
                emission.rateOverTime = 16f;
            }
            crest.SetActive(true);
        }
    }

    internal void Animate(float time, Vector3 velocity, float dt)
    {
        Vector3 planar = velocity; planar.y = 0f;
        // The heading only follows horizontal speeds above 0.4 (0.16 squared). The factor 1 −
        // e^(−3·dt) keeps the turn rate independent of frame rate: at 60 fps it closes about 0.049
        // of the gap per frame.
        if (planar.sqrMagnitude > .16f)
            _heading = Vector3.Slerp(_heading, planar.normalized, 1f - Mathf.Exp(-3f * dt));
        if (_heading.sqrMagnitude > .01f) transform.rotation = Quaternion.LookRotation(_heading, Vector3.up);
        for (int i = 0; i < 2; i++)
        {
            if (_wings[i] == null) continue;
            float direction = i == 0 ? -1f : 1f;
            // Sweep swings between −6° and 42° at 16 rad/s, roughly 2.5 flaps per second. The two
            // wings are offset by 0.35 rad.
            float sweep = 18f + Mathf.Sin(time * 16f + i * .35f) * 24f;
            _wings[i].localRotation = Quaternion.Euler(Mathf.Sin(time * 3f + i) * 5f, direction * sweep, direction * -8f);
        }
    }
}
