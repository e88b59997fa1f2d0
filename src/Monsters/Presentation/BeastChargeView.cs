/*
 * Shows looping hoof dust on a beast during the first 2.15 seconds of a networked charge. Awake
 * builds the emitter once. Update polls the charge start stored on the object's ZDO at a fixed
 * interval, turns its distance from BeastChargeMotor.Clock into seconds, and lets TickFeedback
 * start or stop the emitter only when the running state flips. Disabling clears the dust, and
 * enabling ensures the body shader.
 */
using PRIRONOR.Monsters.Tactics;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Monsters.Presentation;

public sealed class BeastChargeView : MonoBehaviour
{
    private ZNetView _view = null!;
    /// <summary>
    /// Charge start read from the ZDO; 0 means no charge has been recorded, and TickFeedback then
    /// keeps the dust off.
    /// </summary>
    private long _started;
    /// <summary>
    /// Next Time.time at which the ZDO may be read again.
    /// </summary>
    private float _nextRead;
    private Character _body = null!;
    private ParticleSystem? _dust;
    /// <summary>
    /// Last state applied to the emitter, so Play and Stop are called only on a change and not
    /// every frame.
    /// </summary>
    private bool _dustPlaying;

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        _body = GetComponent<Character>();
        // Runs before the first OnEnable, so _body is already set when the shader is ensured.
        PrepareFeedback();
    }

    private void OnEnable()
    {
        if (_body != null)
        {
            MonsterBodyShaderView.Ensure(_body);
        }
    }

    private void OnDisable()
    {
        HideFeedback();
    }

    private void Update()
    {
        if (_view == null || !_view.IsValid() || _body == null)
        {
            return;
        }

        // Read the charge start from the ZDO every twentieth of a second.
        if (Time.time >= _nextRead)
        {
            _nextRead = Time.time + 0.05f;
            ZDO? zdo = _view.GetZDO();
            if (zdo != null)
            {
                _started = zdo.GetLong("MT.Monsters.BeastChargeStarted", 0L);
            }
        }

        // Dividing by 1e7 gives seconds when Clock and the stored start share a
        // 10-million-per-second tick; a negative result means the start lies ahead of the local
        // clock, and TickFeedback treats that as not running.
        float elapsed = (float)((BeastChargeMotor.Clock - _started) / 1e7);
        TickFeedback(elapsed);
    }

    private void PrepareFeedback()
    {
        // Without the shared material or a body no emitter is built, and _dust stays null;
        // HideFeedback and TickFeedback both check for that.
        if (PowerTelegraphPool.SharedMaterial == null || _body == null)
        {
            return;
        }

        GameObject dustObject = new("MT beast hoof dust");
        dustObject.transform.SetParent(transform, false);
        _dust = dustObject.AddComponent<ParticleSystem>();
        // Stopped and cleared at once so the new system shows nothing before a charge is seen.
        _dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = _dust.main;
        main.playOnAwake = false;
        main.loop = true;
        main.maxParticles = 32;
        main.startLifetime = 0.45f;
        main.startSpeed = 0.8f;
        main.startSize = 0.16f;
        main.startColor = new Color(0.42f, 0.30f, 0.16f, 0.65f);
        main.gravityModifier = 0.45f;
        // World space leaves particles behind as the body moves, so the dust trails the charge.
        main.simulationSpace = ParticleSystemSimulationSpace.World;

        var emission = _dust.emission;
        emission.rateOverTime = 16f;
        var shape = _dust.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 65f;
        // Scales with the body but never below 0.25: a radius of 1 gives 0.7, and a radius of 0.2
        // gives 0.14, which is raised to 0.25.
        shape.radius = Mathf.Max(0.25f, _body.GetRadius() * 0.7f);
        // A cone emits along local Z, and this turn points it straight up, so the dust rises and
        // then falls under the gravity modifier.
        dustObject.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);

        ParticleSystemRenderer renderer = dustObject.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = PowerTelegraphPool.SharedMaterial;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }

    private void HideFeedback()
    {
        if (_dust != null)
        {
            _dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        // Reset so that on the next enable the first running frame calls Play again.
        _dustPlaying = false;
    }

    private void TickFeedback(float elapsed)
    {
        // Example: started 5, elapsed 2.0 and alive plays; elapsed 2.15, a start of 0, or a dead
        // body stops.
        bool running = _started > 0L && elapsed >= 0f && elapsed < 2.15f && !_body.IsDead();
        if (_dust != null && running != _dustPlaying)
        {
            _dustPlaying = running;
            if (running)
            {
                _dust.Play();
            }
            else
            {
                // StopEmitting, unlike the clear used on disable, lets particles already in the
                // air finish their 0.45 s life.
                _dust.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }
    }
}
