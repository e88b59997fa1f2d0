/*
 * Overrides a humanoid's animator with flight clips loaded from an embedded asset bundle, using
 * one component per humanoid. Each instance builds its own PlayableGraph with a two-input mixer:
 * Play puts a clip in the free slot and cross-fades to it, while a separate output weight fades
 * the whole graph in and out over Valheim's own pose. OnStart, SetState, OnStop and Pose choose
 * clips and publish a pose code in the ZDO. On non-owners, Update polls that code and calls the
 * same methods, and Tick then runs the fades, the hand-off to the flight loop, landing and
 * teardown.
 */
using System.Collections.Generic;
using PRIRONOR.Magic.Execution;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace PRIRONOR.Magic.Presentation
{
    /// <summary>
    /// Plays the original <c>mt_anim</c> flight clips on any humanoid through its own
    /// Animator, using a two-slot Playables mixer for cross-fades. The owner publishes
    /// the current pose in the ZDO so that remote observers replay it.
    /// </summary>
    public sealed class HumanoidLevitationAnimation : MonoBehaviour
    {
        /// <summary>
        /// SetState publishes each value plus one as the pose code, so Flying is 1 and Descending
        /// is 4.
        /// </summary>
        public enum FlightPose
        {
            Flying,
            Floating,
            Rising,
            Descending
        }

        /// <summary>The original <c>mt_anim</c> bundle (animations only).</summary>
        private static UnityEngine.AssetBundle _bundle;
        /// <summary>
        /// Clips are keyed by name and shared by all instances. Active maps each body to its
        /// component so that OwnsRootMotion can find it.
        /// </summary>
        private static readonly Dictionary<string, AnimationClip> Clips = new Dictionary<string, AnimationClip>();
        private static readonly Dictionary<Character, HumanoidLevitationAnimation> Active =
            new Dictionary<Character, HumanoidLevitationAnimation>();
        // Per-instance Playables: several levitating characters can be simulated
        // in the same process and graph components cannot be shared.
        private readonly AnimationClip[] Slot = new AnimationClip[2];
        /// <summary>
        /// _active indexes the slot with the newest clip, and _mix is that input's weight, with the
        /// other slot getting the rest. _outWeight moves toward _outTarget. _until is when a
        /// one-shot clip ends, or MaxValue for loops.
        /// </summary>
        private PlayableGraph _graph;
        private AnimationPlayableOutput _output;
        private AnimationMixerPlayable _mixer;
        private int _active;
        private float _outWeight;
        private float _outTarget;
        private float _until;
        private float _mix = 1f;
        /// <summary>
        /// _flying spans OnStart to OnStop. _landingPending lasts from OnStop until ground contact.
        /// _rising is set for any pose other than Flying and lets SetState skip the one-shot guard.
        /// _posing spans Pose to EndPose.
        /// </summary>
        private bool _flying;
        private bool _landingPending;
        private bool _rising;
        private bool _posing;
        private const string PoseKey = "MT.Magic.v2.FlightPose";
        /// <summary>poses: 0 none, 1-4 flight pose + 1, 5 stop/land, 6 custom pose</summary>
        private int _publishedPose = -1;

        private Humanoid _body;
        private ZNetView _view;
        /// <summary>
        /// _observedPose is the last pose code a non-owner read, and _nextRead is the time of its
        /// next poll.
        /// </summary>
        private int _observedPose;
        private float _nextRead;
        private bool _observedSphere;
        private FlightPose _pose;

        /// <summary>
        /// The floor of 0.05 s keeps dt / Fade finite when the setting is 0.
        /// </summary>
        private float Fade => Mathf.Max(0.05f, LevitationAnimationSettings.Fade.Value);

        /// <summary>
        /// Loads the bundle only once. The stream is read fully, looping because Read may return
        /// fewer bytes than asked for, and a zero read before the end throws. A missing or
        /// unloadable bundle only logs a warning and leaves Clips empty, which keeps Enabled false.
        /// </summary>
        internal static void Load()
        {
            if (_bundle != null) return;
            using (var s = ModuleResources.Open(typeof(HumanoidLevitationAnimation).Assembly,
                "Animations/mt_anim"))
            {
                if (s == null)
                {
                    Debug.LogWarning("[MT.Magic] Original mt_anim animation bundle is missing.");
                    return;
                }
                var buffer = new byte[s.Length];
                for (var read = 0; read < buffer.Length;)
                {
                    var n = s.Read(buffer, read, buffer.Length - read);
                    if (n == 0) throw new System.IO.EndOfStreamException("mt_anim");
                    read += n;
                }
                _bundle = UnityEngine.AssetBundle.LoadFromMemory(buffer);
            }
            if (_bundle == null) { Debug.LogWarning("[MT.Magic] Could not load original mt_anim."); return; }
            // If two clips share a name, the later one wins.
            foreach (var clip in _bundle.LoadAllAssets<AnimationClip>()) Clips[clip.name] = clip;
        }

        /// <summary>Animation behavior for any humanoid (existing component reused);
        /// none without a graphics device.</summary>
        public static HumanoidLevitationAnimation For(Humanoid body)
        {
            // Returns null without a graphics device. AddComponent runs Awake immediately, so a
            // new component is registered before it is returned.
            if (body == null ||
                SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return null;
            return body.GetComponent<HumanoidLevitationAnimation>() ??
                   body.gameObject.AddComponent<HumanoidLevitationAnimation>();
        }

        /// <summary>
        /// Death is routed to OnDisable to tear down the graph. The owner resets the sphere flag in
        /// the ZDO, and registration replaces any earlier entry for the same body.
        /// </summary>
        private void Awake()
        {
            _body = GetComponent<Humanoid>();
            _body.m_onDeath += OnDisable;
            _view = GetComponent<ZNetView>();
            if (_view != null && _view.IsValid() && _view.IsOwner())
                _view.GetZDO().Set("MT.Magic.v2.FlightSphere", false);
            Active[_body] = this;
        }
        private void PublishPose(int pose)
        {
            // Only the owner of a valid view writes, and an unchanged code is skipped; the cache
            // starts at -1, so the first publish always writes.
            if (_publishedPose == pose || _view == null || !_view.IsValid() ||
                !_view.IsOwner())
                return;
            _view.GetZDO().Set(PoseKey, pose);
            _publishedPose = pose;
        }
        /// <summary>Non-owners replay the sphere and pose published in the ZDO.</summary>
        private void Update()
        {
            // Non-owners poll every 0.1 s and clear the publish cache, so the cache never
            // suppresses a later write.
            if (_view != null && _view.IsValid() && !_view.IsOwner() && Time.time >= _nextRead)
            {
                _publishedPose = -1;
                _nextRead = Time.time + 0.1f;
                bool sphere = _view.GetZDO().GetBool("MT.Magic.v2.FlightSphere", false);
                if (sphere != _observedSphere)
                {
                    _observedSphere = sphere;
                    Execution.Vfx.SpellSphereVisual.LocalFlight(_body, sphere, true);
                }
                int pose = _view.GetZDO().GetInt(PoseKey, 0);
                if (pose != _observedPose)
                {
                    _observedPose = pose;
                    // Code 0 ends everything, code 5 runs the stop and landing path, and code 6
                    // only fades out here. Codes 1–4 start a flight if needed and map back to a
                    // pose: for example, 3 becomes Rising.
                    if (pose == 0) { _flying = _landingPending = _posing = false; FadeOut(); }
                    else if (pose == 5) OnStop(_body);
                    else if (pose == 6) { _posing = false; FadeOut(); }
                    else if (pose >= 1 && pose <= 4)
                    {
                        if (!_flying) OnStart(_body);
                        SetState(_body, (FlightPose)(pose - 1));
                    }
                }
            }
            Tick(_body);
        }
        /// <summary>
        /// Also runs on death and from ClearAll. The Active entry stays until OnDestroy.
        /// </summary>
        private void OnDisable()
        {
            Execution.Vfx.SpellSphereVisual.Flight(_body, false, false);
            _observedSphere = false;
            PublishPose(0);
            Destroy();
            _observedPose = 0;
            _flying = _landingPending = _posing = false;
        }
        private void OnDestroy()
        {
            OnDisable();
            // The object cast compares the raw reference, so the registry entry and the event
            // handler are removed even when Unity already treats the body as destroyed.
            if ((object)_body != null)
            {
                Active.Remove(_body);
                _body.m_onDeath -= OnDisable;
            }
        }
        /// <summary>True while this humanoid's original flight clip owns root motion.</summary>
        internal static bool OwnsRootMotion(Character body) =>
            Active.TryGetValue(body, out var h) && h.Playing;
        /// <summary>
        /// Unloading with true also unloads the loaded clips; after this, Load can fetch the bundle
        /// again.
        /// </summary>
        internal static void ClearAll()
        {
            foreach (var v in Active)
                if (v.Value != null) v.Value.OnDisable();
            Clips.Clear();
            if (_bundle != null) _bundle.Unload(true);
            _bundle = null;
        }
        private AnimationClip Clip(string name) =>
            Clips.TryGetValue(name, out var c) ? c : null;
        private Animator AnimatorOf(Humanoid p)
        {
            var animator = p.GetComponentInChildren<Animator>();
            if (animator == null) return null;
            // A non-humanoid avatar is rejected only when clips are loaded.
            if (!animator.isHuman && Clips.Count > 0)
            {
                Debug.LogWarning("[MT.Magic] Actor Animator has no humanoid avatar; " +
                    "original flight clips cannot be applied.");
                return null;
            }
            return animator;
        }
        /// <summary>
        /// The 0.01 threshold hands root motion back to Valheim while a fade-out finishes.
        /// </summary>
        public bool Playing => _graph.IsValid() && _outWeight > 0.01f;
        public bool Enabled => LevitationAnimationSettings.Enabled.Value && Clips.Count > 0;

        /// <summary>
        /// Builds the graph lazily, once per session, driven by game time. The output starts at
        /// weight 0, so the first clip fades in over the native pose. Returns false without a
        /// usable animator, and Play then does nothing.
        /// </summary>
        private bool EnsureGraph(Humanoid p)
        {
            if (_graph.IsValid()) return true;
            var animator = AnimatorOf(p);
            if (animator == null) return false;
            _graph = PlayableGraph.Create("MT_Levitar");
            _graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            _output = AnimationPlayableOutput.Create(_graph, "MT_Levitar", animator);
            _mixer = AnimationMixerPlayable.Create(_graph, 2);
            _output.SetSourcePlayable(_mixer);
            _output.SetWeight(0f);
            _outWeight = 0f;
            Slot[0] = Slot[1] = null; _active = 0; _mix = 1f;
            _graph.Play();
            return true;
        }

        private void Play(Humanoid p, AnimationClip clip, bool loop)
        {
            if (clip == null || !EnsureGraph(p)) return;
            // On a fresh graph the clip goes into the empty active slot at full mix. Otherwise it
            // replaces whatever is in the other slot, and _mix restarts at 0 so Tick cross-fades.
            // For example, if takeoff is in slot 0, flight goes to slot 1, and the weights start
            // at 1/0 and move to 0/1 over Fade seconds.
            int i = Slot[_active] == null ? _active : 1 - _active;
            if (_mixer.GetInput(i).IsValid()) { var o = _mixer.GetInput(i); _graph.Disconnect(_mixer, i); o.Destroy(); }
            var playable = AnimationClipPlayable.Create(_graph, clip);
            playable.SetTime(0f);
            // Foot IK is always on for players, and for other humanoids only when they are not
            // flying.
            playable.SetApplyFootIK(p is Player || !_flying);
            _graph.Connect(playable, 0, _mixer, i);
            bool first = Slot[_active] == null;
            Slot[i] = clip; _active = i;
            _mix = first ? 1f : 0f; ApplyMix();
            // Playing a clip means the body must be visible: a pending fade-out is cancelled.
            _outTarget = 1f;
            _until = loop ? float.MaxValue : Time.time + clip.length;
        }
        private void ApplyMix()
        {
            _mixer.SetInputWeight(_active, _mix);
            // An empty inactive slot gets weight 0 instead of the remainder.
            _mixer.SetInputWeight(1 - _active, Slot[1 - _active] != null ? 1f - _mix : 0f);
        }
        /// <summary>Fade the clip output back to Valheim's own pose.</summary>
        private void FadeOut() => _outTarget = 0f;
        /// <summary>
        /// Destroying the graph releases every playable in it, and the cleared slots and weights
        /// let the next graph start from zero.
        /// </summary>
        private void Destroy()
        {
            if (_graph.IsValid()) _graph.Destroy();
            Slot[0] = Slot[1] = null;
            _outWeight = _outTarget = 0f;
        }

        /// <summary>
        /// Publishes code 2, the Floating code. A configured takeoff clip plays as a one-shot;
        /// without one, the flight goes straight to Floating.
        /// </summary>
        public void OnStart(Humanoid p)
        {
            if (!Enabled) return;
            _flying = true;
            PublishPose(2);
            _rising = false;
            _landingPending = false;
            var take = string.IsNullOrEmpty(LevitationAnimationSettings.Takeoff.Value)
                ? null : Clip(LevitationAnimationSettings.Takeoff.Value);
            // Flying lets SetState's one-shot guard keep a takeoff whole; without one, Floating must pass it.
            _pose = take != null ? FlightPose.Flying : FlightPose.Descending;
            if (take != null) Play(p, take, false);
            else SetState(p, FlightPose.Floating);
        }

        public FlightPose CurrentState => _pose;

        public void SetState(Humanoid p, FlightPose st)
        {
            // The guard drops requests while a non-loop clip played under Flying has not ended, so
            // a takeoff plays in full before any other pose.
            if (!Enabled || !_flying || p == null || st == _pose) return;
            if (Slot[_active] != null && _pose == FlightPose.Flying && !_rising &&
                Slot[_active].name != LevitationAnimationSettings.Flight.Value && Time.time < _until)
                return;
            string name = st switch
            {
                FlightPose.Descending => LevitationAnimationSettings.Descend.Value,
                FlightPose.Rising => LevitationAnimationSettings.Ascend.Value,
                FlightPose.Floating => LevitationAnimationSettings.Float.Value,
                _ => LevitationAnimationSettings.Flight.Value
            };
            var clip = Clip(name);
            _pose = st;
            PublishPose((int)st + 1);
            _rising = st != FlightPose.Flying;
            // On the player, floating and descending hand back to the native animation.
            if (p is Player && (st == FlightPose.Floating || st == FlightPose.Descending))
            { _until = float.MaxValue; FadeOut(); return; }
            // A pose without a clip falls back to the flight loop, and the same clip already
            // active is not restarted.
            if ((object)clip == null) clip = Clip(LevitationAnimationSettings.Flight.Value);
            if (clip != null && clip != Slot[_active]) Play(p, clip, true);
        }

        public void OnStop(Humanoid p)
        {
            // A null or dead body gets a full teardown instead of a landing.
            if (p == null || p.IsDead()) { OnDisable(); return; }
            if (!Enabled) return;
            PublishPose(5);
            _flying = false;
            _rising = false;
            _pose = FlightPose.Flying;
            _landingPending = true;
            var fall = Clip(LevitationAnimationSettings.Fall.Value);
            // The fall loop plays only when the body is airborne and nothing is within 1.5 m below
            // it; Tick plays the landing once the body touches ground.
            if (!p.IsOnGround() && fall != null && !Physics.Raycast(
                p.transform.position, Vector3.down, 1.5f))
                Play(p, fall, true);
            else FadeOut(); // grounded -> back to Valheim's own pose
        }

        /// <summary>Play a specific looping clip on the avatar without a flight session.</summary>
        public void Pose(Humanoid p, string clip)
        {
            // Refused during a flight; it cancels any pending landing.
            if (!Enabled || _flying || p == null) return;
            var c = Clip(clip);
            if (c == null) return;
            _posing = true;
            PublishPose(6);
            _landingPending = false;
            Play(p, c, true);
        }

        public void EndPose()
        {
            if (!_posing) return;
            _posing = false;
            PublishPose(0);
            FadeOut();
        }

        /// <summary>Per-frame maintenance: mixer and output fades, continuing into the
        /// flight loop, landing, and closing the clip when no pose is playing.</summary>
        public void Tick(Humanoid p)
        {
            // When disabled the graph is destroyed every frame. A dead body publishes 0 and drops
            // its flight flags.
            if (!Enabled || p == null) { Destroy(); return; }
            if (p.IsDead()) { PublishPose(0); Destroy(); _flying = _landingPending = false; return; }
            // With no graph and no landing pending there is nothing to run; an idle body publishes
            // 0.
            if (!_graph.IsValid() && !_landingPending)
            {
                if (!_flying && !_posing) PublishPose(0);
                return;
            }
            float dt = Time.deltaTime;

            // 1) Mixer and output fade.
            if (_graph.IsValid())
            {
                // Both fades move 1/Fade per second. With Fade 0.25 and dt 0.02 the step is 0.08,
                // so a full fade takes about 13 frames.
                _mix = Mathf.MoveTowards(_mix, 1f, dt / Fade); ApplyMix();
                _outWeight = Mathf.MoveTowards(_outWeight, _outTarget, dt / Fade);
                _output.SetWeight(_outWeight);
                // The graph is destroyed only once the output reaches 0 and no landing is pending,
                // because a pending landing still needs to play its clip.
                if (_outTarget <= 0f && _outWeight <= 0f && !_landingPending)
                {
                    if (!_flying && !_posing) PublishPose(0);
                    Destroy();
                    return;
                }
            }

            // 2) While flying, continue with the looping flight clip before a one-shot clip ends.
            if (_flying && Slot[_active] != null && Time.time >= _until - Fade)
                Play(p, Clip(LevitationAnimationSettings.Flight.Value), true);

            // 3) Landing when touching ground.
            if (_landingPending && (p.IsOnGround() || p.IsSwimming()))
            {
                // Water ends the landing without a clip.
                _landingPending = false;
                // As a one-shot, the landing clip sets _until to its end. Step 4 then fades out
                // Fade seconds before that end, or sooner if the body attacks or moves faster than
                // 2 m/s.
                if (!p.IsSwimming()) Play(p, Clip(LevitationAnimationSettings.Landing.Value), false);
            }
            // 4) Close on the keepalive window (only while no pose is playing).
            if (!_flying && !_landingPending && !_posing && _outTarget > 0f &&
                (Time.time >= _until - Fade || p.InAttack() || p.GetVelocity().magnitude > 2f))
                FadeOut();
        }
    }
}
