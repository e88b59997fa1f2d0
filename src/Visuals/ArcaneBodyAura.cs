/*
 * Covers a character's body with up to three child particle systems: glyph runes, fine dust and,
 * on request, upward energy streaks. Awake builds the rune and dust systems, EnableEnergy adds the
 * energy system, and Bind switches every emitter between a skinned body mesh and a box fallback.
 * SetState is the repeated control path: it either stops and clears the systems, or retints them,
 * rescales their emission and starts them when going from hidden to visible. EnableEnergy must run
 * after Awake, because it copies the dust system's color gradient.
 */
using System;
using UnityEngine;

namespace PRIRONOR.Visuals
{
    internal sealed class ArcaneBodyAura : MonoBehaviour
    {
        /// <summary>
        /// Rune emitter; its texture sheet shows one tile of the ArcaneSigils glyph atlas per
        /// particle.
        /// </summary>
        ParticleSystem _runes;
        ParticleSystem _sparks;
        ParticleSystem _energy;
        /// <summary>
        /// Last tint written into the start colors; SetState rewrites the colors only when the
        /// incoming tint differs from it.
        /// </summary>
        Color _tint;
        /// <summary>
        /// Mesh the emitters spawn on, or null for the box fallback; Bind stores null for a
        /// renderer that is disabled, forced off or inactive.
        /// </summary>
        SkinnedMeshRenderer _body;
        /// <summary>
        /// Tracks whether the systems are playing, so SetState calls Play and Stop only on a
        /// change.
        /// </summary>
        bool _visible;
        bool _castingLetters;
        /// <summary>
        /// Last combined rate applied. The value -1 differs from any non-negative rate by more than
        /// the 0.02 threshold, so the next visible SetState reapplies every emission rate.
        /// </summary>
        float _rate = -1f;

        void Awake()
        {
            GameObject runeObject = new GameObject("MT_ArcaneBodyRunes");
            runeObject.transform.SetParent(transform, false);
            runeObject.transform.localPosition = Vector3.zero;
            _runes = runeObject.AddComponent<ParticleSystem>();
            // Stopped and cleared right after creation, so nothing appears until SetState calls
            // Play.
            _runes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = _runes.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 1.7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.18f, 0.32f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.085f, 0.12f);
            main.startRotation = new ParticleSystem.MinMaxCurve(-0.35f, 0.35f);
            // World simulation space leaves spawned runes where they were emitted as the body
            // moves, instead of carrying them along.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 32;
            ParticleSystem.ShapeModule shape = _runes.shape;
            // During Awake _body is still null, so the emitter starts on the box fallback until
            // Bind supplies a mesh.
            ConfigureBodySurface(shape);
            ParticleSystem.VelocityOverLifetimeModule velocity = _runes.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            // Small random sideways drift plus a steady 0.45 to 0.75 rise, with an orbital term
            // that swirls runes around the vertical axis.
            velocity.x = new ParticleSystem.MinMaxCurve(-0.13f, 0.13f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.45f, 0.75f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.13f, 0.13f);
            velocity.orbitalY = 0.35f;
            ParticleSystem.EmissionModule emission = _runes.emission;
            emission.rateOverTime = 0f;
            ParticleSystem.TextureSheetAnimationModule sheet = _runes.textureSheetAnimation;
            sheet.enabled = true;
            // One tile per glyph in the single-row atlas. With frameOverTime at zero and a random
            // start frame across the sheet, each rune keeps one random glyph for its whole life.
            sheet.numTilesX = ArcaneSigils.GlyphCount;
            sheet.numTilesY = 1;
            sheet.frameOverTime = 0f;
            sheet.startFrame = new ParticleSystem.MinMaxCurve(0f, 1f);
            // Alpha envelope shared by runes and dust: it fades in to 0.8 by 18% of a particle's
            // life, eases to 0.65 at 65%, then fades out to zero. The color keys stay white, so
            // the start color alone sets the hue.
            Gradient fade = new Gradient();
            fade.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f)
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.8f, 0.18f),
                    new GradientAlphaKey(0.65f, 0.65f),
                    new GradientAlphaKey(0f, 1f)
                });
            ParticleSystem.SizeOverLifetimeModule overLifetime = _runes.sizeOverLifetime;
            overLifetime.enabled = true;
            // A rune starts at 65% size, swells to full size at 20% of its life and shrinks to 45%
            // by its end.
            overLifetime.size = new ParticleSystem.MinMaxCurve(
                1f,
                new AnimationCurve(
                    new Keyframe(0f, 0.65f),
                    new Keyframe(0.2f, 1f),
                    new Keyframe(1f, 0.45f)));
            ParticleSystem.RotationOverLifetimeModule spin = _runes.rotationOverLifetime;
            spin.enabled = true;
            spin.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
            ParticleSystem.ColorOverLifetimeModule colorModule = _runes.colorOverLifetime;
            colorModule.enabled = true;
            colorModule.color = fade;
            ParticleSystemRenderer renderer = runeObject.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = ArcaneSigils.Material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // A negative sorting fudge makes these particles more likely to draw over other
            // transparent objects; all three systems use the same value.
            renderer.sortingFudge = -1f;
            // Dust reuses the same fade gradient and must exist before EnableEnergy copies its
            // color.
            CreateStardust(fade);
        }

        /// <summary>
        /// Only raises the flag. The rune rate drops to zero the next time SetState reapplies
        /// rates, which happens when the combined rate moves by more than 0.02 or after the aura
        /// has been hidden.
        /// </summary>
        internal void UseCastingLetters()
        {
            _castingLetters = true;
        }

        /// <summary>
        /// Creates the energy emitter once; later calls return at once. It is not played here.
        /// SetState starts it only when going from hidden to visible, and sets its rate and color
        /// only when the rate or tint changes.
        /// </summary>
        internal void EnableEnergy()
        {
            if (_energy != null)
            {
                return;
            }

            GameObject energyObject = new GameObject("MT_ArcaneBodyEnergy");
            energyObject.transform.SetParent(transform, false);
            _energy = energyObject.AddComponent<ParticleSystem>();
            _energy.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = _energy.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.045f, 0.075f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 24;
            ParticleSystem.ShapeModule shape = _energy.shape;
            // Spawns on whatever surface is bound at this moment; later Bind calls keep it in step
            // with the other emitters.
            ConfigureBodySurface(shape);
            ParticleSystem.VelocityOverLifetimeModule velocity = _energy.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.7f, 1.2f);
            velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            ParticleSystem.EmissionModule emission = _energy.emission;
            emission.rateOverTime = 0f;
            ParticleSystem.ColorOverLifetimeModule color = _energy.colorOverLifetime;
            color.enabled = true;
            // Copies the dust's fade gradient, so this line needs CreateStardust to have run in
            // Awake.
            color.color = _sparks.colorOverLifetime.color;
            ParticleSystemRenderer renderer = energyObject.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = ArcaneSigils.SparkMaterial;
            // Draws each particle as a streak along its motion, stretched by lengthScale and
            // further by speed through velocityScale.
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.lengthScale = 2f;
            renderer.velocityScale = 0.12f;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sortingFudge = -1f;
        }

        /// <summary>
        /// Returns a one-line status with live particle counts, the bound surface and the rune
        /// shader name. The energy count reads 0 before EnableEnergy is called.
        /// </summary>
        internal string Diagnostic()
        {
            return "runes=" + _runes.particleCount + ", dust=" + _sparks.particleCount +
                ", energy=" + (_energy != null ? _energy.particleCount : 0) +
                ", surface=" + (_body != null ? _body.name : "exterior fallback") +
                ", shader=" + (ArcaneSigils.Material != null ? ArcaneSigils.Material.shader.name : "missing");
        }

        /// <summary>
        /// Humanoids supply their equipment through GetVisEquipment. Any other actor is searched
        /// for a VisEquipment component. A null actor fails the type test and returns null.
        /// </summary>
        internal static VisEquipment EquipmentOf(Character actor)
        {
            if (actor is Humanoid humanoid)
            {
                return humanoid.GetVisEquipment();
            }

            return actor != null ? actor.GetComponent<VisEquipment>() : null;
        }

        internal void Bind(SkinnedMeshRenderer source)
        {
            // A renderer that is disabled, forced off or in an inactive hierarchy is treated as
            // null, so the emitters use the box shell instead of a hidden mesh.
            if (source != null && (!source.enabled || source.forceRenderingOff || !source.gameObject.activeInHierarchy))
            {
                source = null;
            }

            // When the effective surface is unchanged, the shapes are not reconfigured; a repeated
            // call with the same renderer costs only this comparison.
            if (_body == source)
            {
                return;
            }

            _body = source;
            // ShapeModule is a handle onto the live system, so changing this local copy
            // reconfigures the emitter itself.
            ParticleSystem.ShapeModule runeShape = _runes.shape;
            ConfigureBodySurface(runeShape);
            ParticleSystem.ShapeModule dustShape = _sparks.shape;
            ConfigureBodySurface(dustShape);
            if (_energy != null)
            {
                ParticleSystem.ShapeModule energyShape = _energy.shape;
                ConfigureBodySurface(energyShape);
            }
        }

        /// <summary>
        /// Aims a shape at the bound mesh, emitting from random triangles pushed 0.16 out along the
        /// normal. Without a mesh it uses a 0.65 by 1.25 by 0.45 box shell centred one unit above
        /// the origin. The mesh branch resets position and scale because an earlier fallback call
        /// may have changed them.
        /// </summary>
        void ConfigureBodySurface(ParticleSystem.ShapeModule shape)
        {
            shape.enabled = true;
            if (_body != null)
            {
                shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
                shape.skinnedMeshRenderer = _body;
                shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
                shape.normalOffset = 0.16f;
                shape.useMeshColors = false;
                shape.useMeshMaterialIndex = false;
                shape.position = Vector3.zero;
                shape.scale = Vector3.one;
            }
            else
            {
                shape.shapeType = ParticleSystemShapeType.BoxShell;
                shape.scale = new Vector3(0.65f, 1.25f, 0.45f);
                shape.position = new Vector3(0f, 1f, 0f);
            }
        }

        /// <summary>
        /// Builds the dust emitter: tiny billboards of 0.018 to 0.04, capped at 20 particles, that
        /// rise slowly and fade with the shared gradient. Its rate stays zero until SetState sets
        /// one.
        /// </summary>
        void CreateStardust(Gradient fade)
        {
            GameObject dustObject = new GameObject("MT_ArcaneBodyDust");
            dustObject.transform.SetParent(transform, false);
            dustObject.transform.localPosition = Vector3.zero;
            _sparks = dustObject.AddComponent<ParticleSystem>();
            _sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = _sparks.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.018f, 0.04f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.18f, 0.32f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 20;
            ParticleSystem.ShapeModule shape = _sparks.shape;
            ConfigureBodySurface(shape);
            ParticleSystem.VelocityOverLifetimeModule velocity = _sparks.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.15f, 0.4f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);
            ParticleSystem.EmissionModule emission = _sparks.emission;
            emission.rateOverTime = 0f;
            ParticleSystem.ColorOverLifetimeModule color = _sparks.colorOverLifetime;
            color.enabled = true;
            color.color = fade;
            ParticleSystemRenderer renderer = dustObject.GetComponent<ParticleSystemRenderer>();
            // Dust uses the procedural spark texture rather than the glyph atlas, drawn as plain
            // billboards.
            renderer.sharedMaterial = ArcaneSigils.SparkMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sortingFudge = -1f;
        }

        /// <summary>
        /// Meant to be called repeatedly with the desired look. When hidden, it stops and clears
        /// everything and forgets the cached rate. When visible, it updates start colors on a tint
        /// change and rates on a rate change, and plays the systems only when coming from hidden.
        /// </summary>
        internal void SetState(bool visible, Color tint, float appearance, float baseRate)
        {
            if (!visible)
            {
                // Stops only when going from visible to hidden, so repeated hidden calls do no
                // work; clearing removes particles already in flight.
                if (_visible)
                {
                    _runes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    _sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    if (_energy != null)
                    {
                        _energy.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                }

                _visible = false;
                // Forgetting the rate makes the next visible call reapply all rates, including
                // changes from UseCastingLetters or EnableEnergy made in between.
                _rate = -1f;
                return;
            }

            if (_tint != tint)
            {
                _tint = tint;
                ParticleSystem.MainModule runeMain = _runes.main;
                // Each rune gets a random start color between the tint scaled by 1.2 and the tint
                // blended 30% toward white and scaled by 1.5. Color multiplication scales alpha
                // too, so an opaque tint gives alpha above 1.
                runeMain.startColor = new ParticleSystem.MinMaxGradient(tint * 1.2f, Color.Lerp(tint, Color.white, 0.3f) * 1.5f);
                ParticleSystem.MainModule sparkMain = _sparks.main;
                // Dust is blended 45% toward white and energy 20%, boosted by 1.3 and 1.6, so all
                // layers share a hue at different brightness.
                sparkMain.startColor = Color.Lerp(tint, Color.white, 0.45f) * 1.3f;
                if (_energy != null)
                {
                    ParticleSystem.MainModule energyMain = _energy.main;
                    energyMain.startColor = Color.Lerp(tint, Color.white, 0.2f) * 1.6f;
                }
            }

            // The rune rate is baseRate times appearance; baseRate 20 with appearance 0.5 gives 10
            // per second. Changes of 0.02 or less are ignored, so emission is not rewritten on
            // every call.
            float currentRate = baseRate * appearance;
            if (Mathf.Abs(currentRate - _rate) > 0.02f)
            {
                _rate = currentRate;
                ParticleSystem.EmissionModule runeEmission = _runes.emission;
                runeEmission.rateOverTime = _castingLetters ? 0f : currentRate;
                ParticleSystem.EmissionModule sparkEmission = _sparks.emission;
                // Dust and energy rates follow appearance alone: 10 and 16 per second at full
                // appearance, 5 and 8 at 0.5. They are rewritten only inside this branch, when the
                // rune rate changes.
                sparkEmission.rateOverTime = 10f * appearance;
                if (_energy != null)
                {
                    ParticleSystem.EmissionModule energyEmission = _energy.emission;
                    energyEmission.rateOverTime = 16f * appearance;
                }
            }

            // Play runs only on the change from hidden to visible; after that the looping systems
            // keep emitting on their own.
            if (!_visible)
            {
                _runes.Play();
                _sparks.Play();
                if (_energy != null)
                {
                    _energy.Play();
                }
            }

            _visible = true;
        }

        /// <summary>
        /// Stops and clears everything when the component is disabled and resets the cached state,
        /// so the first SetState after re-enabling plays the systems and reapplies the rates.
        /// </summary>
        void OnDisable()
        {
            if (_runes != null)
            {
                _runes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            if (_sparks != null)
            {
                _sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            if (_energy != null)
            {
                _energy.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            _visible = false;
            _rate = -1f;
        }

        /// <summary>
        /// Destroys the child emitter objects, which also removes them when only this component is
        /// destroyed and its GameObject stays.
        /// </summary>
        void OnDestroy()
        {
            if (_runes != null)
            {
                UnityEngine.Object.Destroy(_runes.gameObject);
            }

            if (_sparks != null)
            {
                UnityEngine.Object.Destroy(_sparks.gameObject);
            }

            if (_energy != null)
            {
                UnityEngine.Object.Destroy(_energy.gameObject);
            }
        }
    }
}
