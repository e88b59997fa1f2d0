/*
 * Puts a temporary glowing aura of rune glyphs, dust and optional energy streaks on a game
 * character. ArcaneRuneResources.Load draws the glyph atlas and spark texture once, and it must
 * run before any effect is created, because ArcaneBodyRunes reads the materials when it wakes.
 * ArcaneAuraParticles.Attach, or the keyed Show, creates an effect object. In LateUpdate that
 * object follows the actor and passes the visible body mesh and a fade value to ArcaneBodyRunes,
 * which owns the particle systems. Effects end by timer, actor death, actor loss, deactivation or
 * ClearAll, which reaches live ones through the static Active list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Visuals
{
    /// <summary>
    /// Drives one aura for one actor: keeps the effect object on the actor's pose, counts down its
    /// lifetime, and feeds the fade and body surface to the ArcaneBodyRunes on the same object.
    /// </summary>
    internal sealed class ArcaneAuraParticles : MonoBehaviour
    {
        /// <summary>
        /// Final stretch of lifetime over which emission ramps down: 0.35 s before expiry the fade
        /// factor starts falling from 1 towards 0.
        /// </summary>
        private const float AppearanceSeconds = 0.35f;
        private Character _actor;
        private VisEquipment _equipment;
        private ArcaneBodyRunes _particles;
        /// <summary>
        /// Holds each instance from Attach until its OnDestroy, shared across all actors so that
        /// ClearAll can stop them together.
        /// </summary>
        private static readonly List<ArcaneAuraParticles> Active = new List<ArcaneAuraParticles>();
        private Color _color;
        /// <summary>
        /// Seconds left. Positive infinity, the default, never runs out, because subtracting frame
        /// time leaves it infinite.
        /// </summary>
        private float _remaining;

        /// <summary>
        /// Returns null instead of an effect when the root or actor is missing, the actor is dead,
        /// the duration is zero, negative or NaN, or no graphics device exists, so callers must
        /// check the result.
        /// </summary>
        internal static ArcaneAuraParticles Attach(Transform lifetimeRoot, Character actor, Color color, float duration = float.PositiveInfinity)
        {
            if (lifetimeRoot == null || actor == null || actor.IsDead() || duration <= 0f || Single.IsNaN(duration)
                || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return null;
            }

            var effect = new GameObject("MT_ArcaneAuraParticles");
            // Parenting ties the effect's lifetime to lifetimeRoot: destroying the root takes the
            // effect with it, and deactivating it ends the effect through OnDisable.
            effect.transform.SetParent(lifetimeRoot, false);
            effect.transform.SetPositionAndRotation(actor.transform.position, actor.transform.rotation);
            var self = effect.AddComponent<ArcaneAuraParticles>();
            Active.Add(self);
            self._actor = actor;
            // Stop on death; OnDestroy removes this handler again.
            actor.m_onDeath += self.Stop;
            self._equipment = ArcaneBodyRunes.EquipmentOf(actor);
            self._color = color;
            self._remaining = duration;
            // Added after the fields above are set. Its Awake builds the particle systems, which
            // stay idle until LateUpdate calls SetState.
            self._particles = effect.AddComponent<ArcaneBodyRunes>();
            return self;
        }

        /// <summary>
        /// Finds the aura for this actor and key by its child name. A positive duration on a
        /// running aura only resets its timer and tint. A zero or negative duration removes it
        /// without creating another. Example: calling Show(actor, "ward", tint, 5) twice leaves one
        /// aura with 5 s left.
        /// </summary>
        internal static void Show(
            Character actor, string key, Color tint, float duration)
        {
            // Returning early on NaN leaves any existing aura untouched; without this check the
            // code below would stop that aura, and Attach would refuse to replace it.
            if (actor == null || Single.IsNaN(duration)
                || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return;
            }

            string childName = "MT_ArcaneAura_" + key;
            Transform existing = actor.transform.Find(childName);
            if (existing != null)
            {
                ArcaneAuraParticles effect = existing.GetComponent<ArcaneAuraParticles>();
                if (effect != null)
                {
                    // enabled is false once Stop has run, so an aura that is already ending is
                    // replaced instead of revived.
                    if (effect.enabled && duration > 0f)
                    {
                        effect._remaining = duration;
                        effect._color = tint;
                        return;
                    }
                    // Unparent first: Destroy only takes effect at the end of the frame, and the
                    // old object left under the actor could be returned by a later Find for the
                    // same name.
                    existing.SetParent(null, true);
                    effect.Stop();
                }
            }
            // A duration of zero or less means remove only.
            if (duration <= 0f) return;
            var created = Attach(actor.transform, actor, tint, duration);
            // This name is what Find looks up on the next Show for this key.
            if (created != null) created.gameObject.name = childName;
        }

        /// <summary>
        /// Walks Active from the end, so entries leaving the list during the loop do not shift the
        /// ones still to visit; the null check skips destroyed components.
        /// </summary>
        internal static void ClearAll()
        {
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                if (Active[i] != null) Active[i].Stop();
            }
        }

        /// <summary>
        /// Undoes the death subscription and the Active entry made in Attach, however the object
        /// goes.
        /// </summary>
        private void OnDestroy()
        {
            if (_actor != null) _actor.m_onDeath -= Stop;
            Active.Remove(this);
        }

        /// <summary>
        /// Runs after the frame's Update calls, so the effect follows the actor's final pose for
        /// the frame.
        /// </summary>
        private void LateUpdate()
        {
            _remaining -= Time.deltaTime;
            // _actor compares equal to null once its Unity object is destroyed, which ends the
            // aura along with the actor.
            if (_actor == null || _remaining <= 0f)
            {
                Stop();
                return;
            }

            transform.SetPositionAndRotation(_actor.transform.position, _actor.transform.rotation);
            // Rebinding every frame picks up body model swaps or hiding; Bind does nothing when
            // the usable renderer is unchanged.
            _particles.Bind(_equipment != null ? _equipment.m_bodyModel : null);
            // Example: with 0.175 s left, appearance is 0.5, so from base rate 5 SetState emits
            // 2.5 runes, 5 dust and 8 energy particles per second. With 0.35 s or more left it
            // stays 1.
            float appearance = Mathf.Clamp01(_remaining / AppearanceSeconds);
            _particles.SetState(true, _color, appearance, 5f);
        }

        /// <summary>
        /// Disabling runs OnDisable at once, which switches the runes off and schedules
        /// destruction; the object goes at the end of the frame.
        /// </summary>
        internal void Stop()
        {
            enabled = false;
            Destroy(gameObject);
        }

        /// <summary>
        /// Also fires when the actor or root is deactivated or the object is destroyed, so any of
        /// these ends the aura for good rather than pausing it.
        /// </summary>
        private void OnDisable()
        {
            if (_particles != null) _particles.enabled = false;
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Owns the child particle systems around a body: rune glyphs and dust created in Awake, plus
    /// energy streaks after EnableEnergy. They emit from the bound skinned mesh or from a box
    /// fallback. They simulate in world space, so emitted particles trail behind a moving body, and
    /// they start and stop only through SetState and OnDisable.
    /// </summary>
    internal sealed class ArcaneBodyRunes : MonoBehaviour
    {
        private ParticleSystem _runes;
        private ParticleSystem _sparks;
        private ParticleSystem _energy;
        /// <summary>
        /// -1 forces the next visible SetState to write emission rates, since any real rate differs
        /// from it by more than 0.02.
        /// </summary>
        private float _rate = -1f;
        private Color _tint;
        /// <summary>
        /// Usable skinned renderer to emit from; null selects the box fallback.
        /// </summary>
        private SkinnedMeshRenderer _body;
        private bool _visible;
        /// <summary>
        /// When set, rune emission is held at zero while dust and energy still follow the fade.
        /// </summary>
        private bool _castingLetters;

        private void Awake()
        {
            var runesObject = new GameObject("MT_ArcaneBodyRunes");
            runesObject.transform.SetParent(transform, false);
            runesObject.transform.localPosition = Vector3.zero;
            _runes = runesObject.AddComponent<ParticleSystem>();
            // Stopped and cleared at once, so the new system stays idle and empty while it is
            // configured and until SetState plays it.
            _runes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _runes.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.1f,1.7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(.18f,.32f);
            main.startSize = new ParticleSystem.MinMaxCurve(.085f,.12f);
            main.startRotation = new ParticleSystem.MinMaxCurve(-.35f,.35f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 32;
            var shape = _runes.shape;
            // _body is still null here, so the runes start on the box fallback until Bind supplies
            // a renderer.
            ConfigureBodySurface(shape);
            var motion = _runes.velocityOverLifetime;
            motion.enabled = true;
            motion.space = ParticleSystemSimulationSpace.World;
            motion.x = new ParticleSystem.MinMaxCurve(-.13f,.13f);
            motion.y = new ParticleSystem.MinMaxCurve(.45f,.75f);
            motion.z = new ParticleSystem.MinMaxCurve(-.13f,.13f);
            // Orbital velocity around the Y axis makes the rising glyphs swirl around the emitter.
            motion.orbitalY = .35f;
            var emission = _runes.emission;
            emission.rateOverTime = 0f;
            var sheet = _runes.textureSheetAnimation;
            sheet.enabled = true;
            // One row with one tile per glyph, matching the atlas that ArcaneRuneResources.Load
            // draws.
            sheet.numTilesX = ArcaneRuneResources.GlyphCount;
            sheet.numTilesY = 1;
            // No frame animation: each particle keeps the frame it draws from the startFrame range
            // at birth.
            sheet.frameOverTime = 0f;
            sheet.startFrame = new ParticleSystem.MinMaxCurve(0f,1f);
            var fade = new Gradient();
            // Alpha fades in over the first 18% of life, eases from 0.8 to 0.65 by 65%, and fades
            // out by death. The colour keys are white, so the tint comes from the start colour.
            fade.SetKeys(new[] {
                new GradientColorKey(Color.white,0),
                new GradientColorKey(Color.white,1)
            }, new[] {
                new GradientAlphaKey(0,0), new GradientAlphaKey(.8f,.18f),
                new GradientAlphaKey(.65f,.65f), new GradientAlphaKey(0,1)
            });
            var size = _runes.sizeOverLifetime;
            size.enabled = true;
            // The size multiplier grows from 0.65 to full size at 20% of life, then shrinks to
            // 0.45.
            size.size = new ParticleSystem.MinMaxCurve(1,new AnimationCurve(
                new Keyframe(0,.65f), new Keyframe(.2f,1), new Keyframe(1,.45f)));
            var spin = _runes.rotationOverLifetime;
            spin.enabled = true;
            spin.z = new ParticleSystem.MinMaxCurve(-.3f,.3f);
            var color = _runes.colorOverLifetime;
            color.enabled = true;
            color.color = fade;

            var renderer = runesObject.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = ArcaneRuneResources.Material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // A negative fudge biases sorting so these particles tend to draw over other
            // transparent objects.
            renderer.sortingFudge = -1;
            // Dust takes this gradient, and EnableEnergy later copies the dust's fade, so energy
            // needs Awake finished.
            CreateStardust(fade);
        }

        /// <summary>
        /// Read only when SetState rewrites emission rates, which happens after a hide or when the
        /// rate moves by more than 0.02; nothing clears it.
        /// </summary>
        internal void UseCastingLetters() => _castingLetters = true;

        /// <summary>
        /// Call before the first visible SetState. The new system is played only on the
        /// hidden-to-visible step, and it gets its colour and rate only when the tint or the rate
        /// next changes.
        /// </summary>
        internal void EnableEnergy()
        {
            if (_energy != null) return;
            var energyObject = new GameObject("MT_ArcaneBodyEnergy");
            energyObject.transform.SetParent(transform, false);
            _energy = energyObject.AddComponent<ParticleSystem>();
            _energy.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _energy.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(.45f,.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(.25f,.45f);
            main.startSize = new ParticleSystem.MinMaxCurve(.045f,.075f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 24;
            var shape = _energy.shape;
            ConfigureBodySurface(shape);
            var motion = _energy.velocityOverLifetime;
            motion.enabled = true;
            motion.space = ParticleSystemSimulationSpace.World;
            motion.x = new ParticleSystem.MinMaxCurve(0,0);
            motion.y = new ParticleSystem.MinMaxCurve(.7f,1.2f);
            motion.z = new ParticleSystem.MinMaxCurve(0,0);
            var emission = _energy.emission;
            emission.rateOverTime = 0;

            var fade = _energy.colorOverLifetime;
            fade.enabled = true;
            // Copies the dust's fade gradient; _sparks exists once Awake has run.
            fade.color = _sparks.colorOverLifetime.color;
            var renderer = energyObject.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = ArcaneRuneResources.SparkMaterial;
            // Stretched rendering draws each particle as a streak along its motion; lengthScale
            // and velocityScale set the length.
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.lengthScale = 2;
            renderer.velocityScale = .12f;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sortingFudge = -1;
        }

        /// <summary>
        /// One-line status listing live particle counts, the bound surface and the rune shader. The
        /// runes and dust are read without null checks, so it needs Awake done.
        /// </summary>
        internal string Diagnostic() =>
            "runes=" + _runes.particleCount + ", dust=" + _sparks.particleCount
            + ", energy=" + (_energy != null ? _energy.particleCount : 0)
            + ", surface=" + (_body != null ? _body.name : "exterior fallback")
            + ", shader=" + (ArcaneRuneResources.Material != null ? ArcaneRuneResources.Material.shader.name : "missing");

        /// <summary>
        /// Humanoids are asked through GetVisEquipment and other characters by component lookup; a
        /// null actor gives null.
        /// </summary>
        internal static VisEquipment EquipmentOf(Character actor)
        {
            var humanoid = actor as Humanoid;
            return humanoid != null ? humanoid.GetVisEquipment()
                : actor != null ? actor.GetComponent<VisEquipment>() : null;
        }

        /// <summary>
        /// A renderer that is disabled, force-hidden or inactive counts as none, so the box
        /// fallback takes over while the body is not drawn.
        /// </summary>
        internal void Bind(SkinnedMeshRenderer source)
        {
            if (source != null)
            {
                source = source.enabled && !source.forceRenderingOff
                    && source.gameObject.activeInHierarchy ? source : null;
            }
            // An unchanged binding returns early, so the per-frame call does not rebuild the
            // shapes.
            if (_body == source) return;
            _body = source;
            ConfigureBodySurface(_runes.shape);
            ConfigureBodySurface(_sparks.shape);
            if (_energy != null) ConfigureBodySurface(_energy.shape);
        }

        /// <summary>
        /// Shape modules are handles: these assignments write straight into the particle system, so
        /// the copy passed in need not be returned.
        /// </summary>
        private void ConfigureBodySurface(ParticleSystem.ShapeModule shape)
        {
            shape.enabled = true;
            if (_body != null)
            {
                shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
                shape.skinnedMeshRenderer = _body;
                shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
                // Spawn points lie on the mesh triangles, pushed 0.16 units out along the surface
                // normal.
                shape.normalOffset = .16f;
                shape.useMeshColors = false;
                shape.useMeshMaterialIndex = false;
                // Reset here because the fallback below changes position and scale, and the same
                // module switches between both modes.
                shape.position = Vector3.zero;
                shape.scale = Vector3.one;
                return;
            }

            shape.shapeType = ParticleSystemShapeType.BoxShell;
            // The fallback is a hollow box 0.65 by 1.25 by 0.45 units, centred 1 unit above the
            // emitter's origin.
            shape.scale = new Vector3(.65f, 1.25f, .45f);
            shape.position = new Vector3(0,1.0f,0);
        }

        /// <summary>
        /// Builds the dust system, stores it in _sparks, and gives it the spark material and the
        /// rune fade.
        /// </summary>
        private void CreateStardust(Gradient fade)
        {
            var dustObject = new GameObject("MT_ArcaneBodyDust");
            dustObject.transform.SetParent(transform, false);
            dustObject.transform.localPosition = Vector3.zero;
            _sparks = dustObject.AddComponent<ParticleSystem>();
            _sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _sparks.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(.7f,1.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(.018f,.04f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(.18f,.32f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 20;
            var shape = _sparks.shape;
            ConfigureBodySurface(shape);
            var motion = _sparks.velocityOverLifetime;
            motion.enabled = true;
            motion.space = ParticleSystemSimulationSpace.World;
            motion.x = new ParticleSystem.MinMaxCurve(-.15f,.15f);
            motion.y = new ParticleSystem.MinMaxCurve(.15f,.4f);
            motion.z = new ParticleSystem.MinMaxCurve(-.15f,.15f);
            var emission = _sparks.emission;
            emission.rateOverTime = 0;
            var fadeModule = _sparks.colorOverLifetime;
            fadeModule.enabled = true;
            fadeModule.color = fade;
            var renderer = dustObject.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = ArcaneRuneResources.SparkMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sortingFudge = -1;
        }

        /// <summary>
        /// Called every frame while shown, so it writes colours only when the tint changes, rates
        /// only when they move, and play state only on transitions.
        /// </summary>
        internal void SetState(bool visible, Color tint, float appearance, float baseRate)
        {
            if (!visible)
            {
                // Clears only when something was playing; resetting _rate makes the next show
                // write emission again.
                if (_visible)
                {
                    _runes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    _sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    if (_energy != null) _energy.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                _visible=false; _rate=-1f; return;
            }
            if (_tint != tint)
            {
                _tint = tint;
                var main = _runes.main;
                // Runes start at a random colour between the tint scaled by 1.2 and a 30% whitened
                // tint scaled by 1.5; dust and energy use whiter blends.
                main.startColor = new ParticleSystem.MinMaxGradient(tint*1.2f,Color.Lerp(tint,Color.white,.3f)*1.5f);
                var sparks = _sparks.main;
                sparks.startColor = Color.Lerp(tint,Color.white,.45f)*1.3f;
                if (_energy != null)
                {
                    var energy = _energy.main;
                    energy.startColor = Color.Lerp(tint,Color.white,.2f)*1.6f;
                }
            }
            // Example: base rate 5 at appearance 0.4 gives 2 runes per second, along with 4 dust
            // and 6.4 energy per second; dust and energy scale with appearance alone.
            float wanted = baseRate * appearance;
            // Skipping changes of 0.02 or less avoids rewriting emission every frame; the first
            // call after a hide always passes because _rate is -1.
            if (Mathf.Abs(wanted - _rate) > .02f)
            {
                _rate = wanted;
                var emission = _runes.emission;
                emission.rateOverTime = _castingLetters ? 0f : wanted;
                var dust = _sparks.emission;
                dust.rateOverTime = 10f * appearance;
                if (_energy != null)
                {
                    var energy = _energy.emission;
                    energy.rateOverTime = 16f * appearance;
                }
            }
            // Play only on the hidden-to-visible step, not on every frame.
            if (!_visible)
            {
                _runes.Play();
                _sparks.Play();
                if (_energy != null) _energy.Play();
            }
            _visible=true;
        }

        /// <summary>
        /// Clears everything and resets the state, so a later SetState starts afresh with Play and
        /// new rates.
        /// </summary>
        private void OnDisable()
        {
            if (_runes != null) _runes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (_sparks != null) _sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (_energy != null) _energy.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            _visible = false;
            _rate = -1f;
        }

        /// <summary>
        /// Destroys the child objects made in Awake and EnableEnergy together with this component.
        /// </summary>
        private void OnDestroy()
        {
            if (_runes != null) Destroy(_runes.gameObject);
            if (_sparks != null) Destroy(_sparks.gameObject);
            if (_energy != null) Destroy(_energy.gameObject);
        }
    }

    /// <summary>
    /// Textures and materials shared by every aura, built by Load and freed by Release.
    /// </summary>
    internal static class ArcaneRuneResources
    {
        private const int TileSize = 64;
        private static Texture2D _atlas;
        private static Texture2D _spark;
        internal static Material Material { get; private set; }
        internal static Material SparkMaterial { get; private set; }
        internal static int GlyphCount { get { return Glyphs.Length; } }

        /// <summary>
        /// Returns early once Material exists, so repeated calls reuse the same assets until
        /// Release. The atlas is one row of 64-pixel tiles, 512 by 64 for the eight glyphs.
        /// </summary>
        internal static void Load(Shader shader)
        {
            if (Material != null) return;
            string[] glyphs = Glyphs;
            _atlas = new Texture2D(TileSize * GlyphCount, TileSize, TextureFormat.RGBA32, false)
            {
                name = "MT_ArcaneSigilAtlas", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
            };
            var pixels = new Color[TileSize*GlyphCount*TileSize];
            for (int tile=0; tile<GlyphCount; tile++)
            {
                // Strokes are separated by ';', and each stroke is x1,y1,x2,y2 in tile pixels;
                // malformed numbers throw from Int32.Parse.
                var strokes = glyphs[tile].Split(';');
                for (int stroke=0; stroke<strokes.Length; stroke++)
                {
                    string[] values = strokes[stroke].Split(',');
                    Vector2 a = new Vector2(Int32.Parse(values[0]), Int32.Parse(values[1]));
                    Vector2 segment = new Vector2(Int32.Parse(values[2]),Int32.Parse(values[3]))-a;
                    for (int y=0;y<TileSize;y++) for (int x=0;x<TileSize;x++)
                    {
                        Vector2 point=new Vector2(x,y);
                        // Projects the pixel onto the segment, clamped to its ends, to find the
                        // nearest point on it.
                        float along=Mathf.Clamp01(Vector2.Dot(point-a,segment)/segment.sqrMagnitude);
                        float line=Vector2.Distance(point,a+segment*along);
                        // The core is solid within 1.1 pixels and ramps to zero at 2.1, and the
                        // glow adds a soft falloff. Example: at distance 0 alpha is 1, at 1.5 it
                        // is 0.6 + 0.28 = 0.88, and at 4 only the glow's 0.13 remains.
                        float core=Mathf.Clamp01(2.1f-line);
                        float glow=Mathf.Exp(-line*line/18f)*0.32f;
                        float alpha=Mathf.Clamp01(core+glow);
                        // Indexes the whole atlas row by row, with the tile shifting x. SetPixels
                        // reads rows from the bottom, so stroke y grows upward.
                        int index=y*_atlas.width+tile*TileSize+x;
                        // Keeping the maximum instead of summing stops crossing strokes from
                        // brightening where they overlap; untouched pixels stay transparent.
                        if (alpha>pixels[index].a) pixels[index]=new Color(1,1,1,alpha);
                    }
                }
            }
            _atlas.SetPixels(pixels);
            // Mipmaps are not updated and the CPU copy is dropped, so the texture cannot be read
            // or redrawn afterwards.
            _atlas.Apply(false, true);
            Material = new Material(shader) { name = "MT_ArcaneSigils", mainTexture = _atlas };
            _spark = new Texture2D(32,32,TextureFormat.RGBA32,false)
            {
                name="MT_ArcaneStardust", wrapMode=TextureWrapMode.Clamp
            };
            for (int y=0;y<32;y++) for (int x=0;x<32;x++)
            {
                // Coordinates normalised to -1..1 around the grid centre at 15.5.
                float dx=(x-15.5f)/15.5f, dy=(y-15.5f)/15.5f;
                float soft=Mathf.Exp(-(dx*dx+dy*dy)*12);
                // A thin cross along the axes that tapers to zero at the edge. Example: at x=y=16,
                // soft is about 0.98 and the flare about 0.70, so alpha clamps to 1.
                float flare=Mathf.Exp(-Mathf.Min(dx*dx,dy*dy)*280)
                    *Mathf.Pow(Mathf.Clamp01(1-Mathf.Max(Mathf.Abs(dx),Mathf.Abs(dy))),2);
                _spark.SetPixel(x,y,new Color(1,1,1,Mathf.Clamp01(soft+flare*.7f)));
            }
            _spark.Apply(false,true);
            // Copies the rune material, shader and settings included, and swaps only the texture.
            SparkMaterial = new Material(Material){name="MT_ArcaneStardust",mainTexture=_spark};
        }

        /// <summary>
        /// Destroys and nulls all four assets, so a later Load builds them again.
        /// </summary>
        internal static void Release()
        {
            if (Material != null) UnityEngine.Object.Destroy(Material);
            if (_atlas != null) UnityEngine.Object.Destroy(_atlas);
            if (SparkMaterial != null) UnityEngine.Object.Destroy(SparkMaterial);
            if (_spark != null) UnityEngine.Object.Destroy(_spark);
            SparkMaterial=null; _spark=null; Material = null; _atlas = null;
        }

        /// <summary>
        /// Stroke data for each glyph in the format parsed by Load, with coordinates inside a
        /// 64-pixel tile.
        /// </summary>
        private static readonly string[] Glyphs =
        {
            "32,10,32,54;20,22,32,12;32,12,44,22;22,34,32,44;32,44,42,34;28,54,36,54",
            "18,18,32,8;32,8,46,18;18,18,32,32;32,32,46,18;32,32,32,54;24,46,32,54;32,54,40,46",
            "18,14,18,50;18,50,32,56;32,56,46,50;46,50,46,14;18,28,32,38;32,38,46,28;28,12,36,12",
            "16,32,32,12;32,12,48,32;48,32,32,52;32,52,16,32;24,32,40,32;32,24,32,40",
            "20,12,20,52;20,52,42,42;42,42,20,30;20,30,42,18;28,10,36,10;30,54,38,54",
            "14,20,32,32;32,32,50,20;14,44,32,32;32,32,50,44;32,10,32,54;24,16,32,10;32,10,40,16",
            "18,18,32,10;32,10,46,18;46,18,38,30;38,30,26,34;26,34,18,46;18,46,32,54;32,54,46,46;32,22,32,42",
            "16,14,32,26;32,26,48,14;32,26,32,54;20,42,32,34;32,34,44,42;26,52,32,58;32,58,38,52"
        };
    }
}
