// Stand-in for the Unity engine's animation types (UnityEngine.AnimationModule): parameters, speed and curves are
// kept; nothing is played.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public enum HumanBodyBones { Hips = 0, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest = 54, LastBone = 55 }
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }

    public partial class AnimatorControllerParameter { public string name { get; set; } public AnimatorControllerParameterType type { get; set; } public int nameHash => Animator.StringToHash(name); public float defaultFloat { get; set; } public int defaultInt { get; set; } public bool defaultBool { get; set; } }
    public partial struct AnimatorStateInfo { public int fullPathHash { get; set; } public int shortNameHash { get; set; } public int tagHash { get; set; } public float normalizedTime { get; set; } public float length { get; set; } public float speed { get; set; } public bool loop { get; set; } public bool IsName(string name) => Animator.StringToHash(name) == shortNameHash || Animator.StringToHash(name) == fullPathHash; public bool IsTag(string tag) => Animator.StringToHash(tag) == tagHash; }
    public partial struct AnimatorClipInfo { public AnimationClip clip { get; set; } public float weight { get; set; } }
    public partial class Motion : Object { }
    public partial class AnimationClip : Motion { public float length { get; set; } public float frameRate { get; set; } = 30f; public bool legacy { get; set; } public WrapMode wrapMode { get; set; } public AnimationEvent[] events { get; set; } = new AnimationEvent[0]; public void AddEvent(AnimationEvent e) { } public void SampleAnimation(GameObject go, float time) { } }
    public partial class AnimationEvent { public string functionName { get; set; } public float time { get; set; } public string stringParameter { get; set; } public float floatParameter { get; set; } public int intParameter { get; set; } }
    public partial class RuntimeAnimatorController : Object { public AnimationClip[] animationClips { get; set; } = new AnimationClip[0]; }
    public partial class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<string, AnimationClip> m_overrides = new Dictionary<string, AnimationClip>();
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimationClip this[string name] { get => m_overrides.TryGetValue(name, out var c) ? c : null; set => m_overrides[name] = value; }
        public AnimationClip this[AnimationClip clip] { get => clip == null ? null : this[clip.name]; set { if (clip != null) this[clip.name] = value; } }
        public int overridesCount => m_overrides.Count;
        /// <summary>
        /// Leaves the list empty; Unity fills it with each of the controller's clips and its
        /// override.
        /// </summary>
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> list) { list.Clear(); }
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> list) { foreach (var p in list) if (p.Key != null) m_overrides[p.Key.name] = p.Value; }
    }
    public partial class Avatar : Object { public bool isHuman => true; public bool isValid => true; }

    public partial class Animator : Behaviour
    {
        private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
        private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
        private readonly HashSet<int> m_triggers = new HashSet<int>();
        private readonly Dictionary<HumanBodyBones, Transform> m_bones = new Dictionary<HumanBodyBones, Transform>();
        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public bool isHuman => true;
        public bool isInitialized => true;
        public bool hasBoundPlayables => false;
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool logWarnings { get; set; }
        public bool fireEvents { get; set; } = true;
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public int layerCount => 1;
        public Vector3 deltaPosition => Vector3.zero;
        public Quaternion deltaRotation => Quaternion.identity;
        public Vector3 velocity => Vector3.zero;
        public Vector3 rootPosition { get => transform.position; set => transform.position = value; }
        public Quaternion rootRotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 bodyPosition { get => transform.position; set { } }
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
        public int parameterCount => parameters.Length;
        public AnimatorControllerParameter GetParameter(int i) => parameters[i];
        /// <summary>
        /// Not Unity's hash: ids from this function differ from those Unity gives for the same
        /// name.
        /// </summary>
        public static int StringToHash(string name) { unchecked { int h = 23; foreach (char c in name ?? "") h = h * 31 + c; return h; } }
        public float GetFloat(string n) => GetFloat(StringToHash(n));
        public float GetFloat(int id) => m_floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetFloat(string n, float v) => SetFloat(StringToHash(n), v);
        /// <summary>
        /// Values are kept for any id, declared or not; Unity warns and ignores a parameter that
        /// the controller lacks.
        /// </summary>
        public void SetFloat(int id, float v) => m_floats[id] = v;
        /// <summary>
        /// Damping is ignored and the value is set at once; Unity moves it toward the target over
        /// the given time.
        /// </summary>
        public void SetFloat(string n, float v, float damp, float dt) => SetFloat(n, v);
        public void SetFloat(int id, float v, float damp, float dt) => SetFloat(id, v);
        public int GetInteger(string n) => GetInteger(StringToHash(n));
        public int GetInteger(int id) => m_ints.TryGetValue(id, out var v) ? v : 0;
        public void SetInteger(string n, int v) => SetInteger(StringToHash(n), v);
        public void SetInteger(int id, int v) => m_ints[id] = v;
        public bool GetBool(string n) => GetBool(StringToHash(n));
        public bool GetBool(int id) => m_bools.TryGetValue(id, out var v) && v;
        public void SetBool(string n, bool v) => SetBool(StringToHash(n), v);
        public void SetBool(int id, bool v) => m_bools[id] = v;
        public void SetTrigger(string n) => SetTrigger(StringToHash(n));
        /// <summary>
        /// Set triggers are never consumed, as no state machine runs; only ResetTrigger clears
        /// them.
        /// </summary>
        public void SetTrigger(int id) => m_triggers.Add(id);
        public void ResetTrigger(string n) => ResetTrigger(StringToHash(n));
        public void ResetTrigger(int id) => m_triggers.Remove(id);
        public bool IsParameterControlledByCurve(string n) => false;
        /// <summary>
        /// A fixed state with zero hashes, so IsName and IsTag match only names that hash to zero.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => new AnimatorStateInfo { speed = speed, length = 1f };
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => new AnimatorStateInfo();
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layer) => new AnimatorClipInfo[0];
        public void GetCurrentAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips) => clips.Clear();
        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layer) => new AnimatorClipInfo[0];
        public bool IsInTransition(int layer) => false;
        public float GetLayerWeight(int layer) => 1f;
        public void SetLayerWeight(int layer, float w) { }
        /// <summary>
        /// Gives -1 for every name, even the one GetLayerName returns; Unity gives the layer's
        /// index.
        /// </summary>
        public int GetLayerIndex(string name) => -1;
        public string GetLayerName(int i) => "Base Layer";
        public bool HasState(int layer, int hash) => false;
        public void Play(string state) { } public void Play(string state, int layer) { } public void Play(string state, int layer, float t) { } public void Play(int hash, int layer, float t) { }
        public void CrossFade(string state, float t) { } public void CrossFade(string state, float t, int layer) { } public void CrossFade(int hash, float t, int layer) { }
        public void CrossFadeInFixedTime(string state, float t) { } public void CrossFadeInFixedTime(string state, float t, int layer) { } public void CrossFadeInFixedTime(int hash, float t, int layer) { }
        public void Update(float dt) { }
        public void Rebind() { }
        public void WriteDefaultValues() { }
        public void SetBoneTransform(HumanBodyBones b, Transform t) => m_bones[b] = t;
        /// <summary>
        /// Gives only bones stored by SetBoneTransform, else null; Unity finds the bone through the
        /// humanoid avatar.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones b) => m_bones.TryGetValue(b, out var t) ? t : null;
        public void SetLookAtPosition(Vector3 p) { } public void SetLookAtWeight(float w) { } public void SetLookAtWeight(float w, float body, float head) { }
        public void SetIKPosition(AvatarIKGoal g, Vector3 p) { } public void SetIKPositionWeight(AvatarIKGoal g, float w) { }
        public void SetIKRotation(AvatarIKGoal g, Quaternion r) { } public void SetIKRotationWeight(AvatarIKGoal g, float w) { }
    }
    public enum AvatarIKGoal { LeftFoot, RightFoot, LeftHand, RightHand }

    public partial class Animation : Behaviour, System.Collections.IEnumerable
    {
        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }
        /// <summary>
        /// Never reports playing, while Play still returns true; Unity's Play returns false when
        /// there is no clip to play.
        /// </summary>
        public bool isPlaying => false;
        public bool Play() => true; public bool Play(string n) => true;
        public void Stop() { } public void Stop(string n) { }
        public void CrossFade(string n) { } public void CrossFade(string n, float f) { }
        public bool IsPlaying(string n) => false;
        public System.Collections.IEnumerator GetEnumerator() { yield break; }
    }

    [Serializable]
    public partial struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    /// <summary>Linear interpolation between keys (a plain stand-in for Unity's Hermite curves).</summary>
    [Serializable]
    public partial class AnimationCurve
    {
        private List<Keyframe> m_keys = new List<Keyframe>();
        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { m_keys.AddRange(keys); m_keys.Sort((a, b) => a.time.CompareTo(b.time)); }
        public Keyframe[] keys { get => m_keys.ToArray(); set { m_keys = new List<Keyframe>(value); m_keys.Sort((a, b) => a.time.CompareTo(b.time)); } }
        public int length => m_keys.Count;
        public Keyframe this[int i] => m_keys[i];
        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }
        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        /// <summary>
        /// A key at a time that is already taken is added as well; Unity refuses it and returns -1.
        /// </summary>
        public int AddKey(Keyframe k) { m_keys.Add(k); m_keys.Sort((a, b) => a.time.CompareTo(b.time)); return m_keys.IndexOf(k); }
        /// <summary>
        /// Replaces the key in place without re-sorting and returns nothing; Unity re-sorts and
        /// returns the key's new index.
        /// </summary>
        public void MoveKey(int i, Keyframe k) { m_keys[i] = k; }
        public void RemoveKey(int i) => m_keys.RemoveAt(i);
        public void SmoothTangents(int i, float w) { }
        public float Evaluate(float t)
        {
            if (m_keys.Count == 0) return 0f;
            if (t <= m_keys[0].time) return m_keys[0].value;
            for (int i = 1; i < m_keys.Count; i++)
                if (t <= m_keys[i].time) { var a = m_keys[i - 1]; var b = m_keys[i]; return Mathf.Lerp(a.value, b.value, (t - a.time) / Mathf.Max(1E-6f, b.time - a.time)); }
            // Outside the keys the end values are held whatever preWrapMode and postWrapMode say;
            // Unity loops or ping-pongs when they ask for it.
            return m_keys[m_keys.Count - 1].value;
        }
        public static AnimationCurve Linear(float ts, float vs, float te, float ve) => new AnimationCurve(new Keyframe(ts, vs), new Keyframe(te, ve));
        /// <summary>
        /// Gives the same straight line as Linear, because Evaluate ignores tangents; Unity's
        /// version eases in and out.
        /// </summary>
        public static AnimationCurve EaseInOut(float ts, float vs, float te, float ve) => new AnimationCurve(new Keyframe(ts, vs), new Keyframe(te, ve));
        public static AnimationCurve Constant(float ts, float te, float v) => new AnimationCurve(new Keyframe(ts, v), new Keyframe(te, v));
    }

    public enum GradientMode { Blend, Fixed }
    [Serializable] public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    [Serializable] public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    [Serializable]
    public partial class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
        /// <summary>
        /// mode is ignored and colors always blend; Unity's Fixed mode steps from key to key.
        /// </summary>
        public Color Evaluate(float t)
        {
            Color c = Color.white; float a = 1f;
            for (int i = 0; i < colorKeys.Length; i++) { if (i == 0 || t >= colorKeys[i].time) c = colorKeys[i].color; if (i + 1 < colorKeys.Length && t >= colorKeys[i].time && t <= colorKeys[i + 1].time) { c = Color.Lerp(colorKeys[i].color, colorKeys[i + 1].color, (t - colorKeys[i].time) / Mathf.Max(1E-6f, colorKeys[i + 1].time - colorKeys[i].time)); break; } }
            for (int i = 0; i < alphaKeys.Length; i++) { if (i == 0 || t >= alphaKeys[i].time) a = alphaKeys[i].alpha; if (i + 1 < alphaKeys.Length && t >= alphaKeys[i].time && t <= alphaKeys[i + 1].time) { a = Mathf.Lerp(alphaKeys[i].alpha, alphaKeys[i + 1].alpha, (t - alphaKeys[i].time) / Mathf.Max(1E-6f, alphaKeys[i + 1].time - alphaKeys[i].time)); break; } }
            c.a = a; return c;
        }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    /// <summary>A node of a playable graph: its inputs and their weights are kept; nothing is evaluated.</summary>
    internal sealed partial class PlayableNode
    {
        internal readonly List<Playable> m_inputs = new List<Playable>();
        internal readonly List<float> m_weights = new List<float>();
        internal bool m_destroyed;
        internal double m_time;
        internal PlayableNode(int inputs) { for (int i = 0; i < inputs; i++) { m_inputs.Add(default); m_weights.Add(0f); } }
    }

    public partial struct Playable
    {
        internal PlayableNode m_node;
        public bool IsValid() => m_node != null && !m_node.m_destroyed;
        public void Destroy() { if (m_node != null) m_node.m_destroyed = true; }
    }

    public partial struct PlayableGraph
    {
        private PlayableNode m_node;
        /// <summary>
        /// The name is ignored and the graph is never evaluated: Play and SetTimeUpdateMode do
        /// nothing.
        /// </summary>
        public static PlayableGraph Create(string name) => new PlayableGraph { m_node = new PlayableNode(0) };
        public bool IsValid() => m_node != null && !m_node.m_destroyed;
        public void SetTimeUpdateMode(DirectorUpdateMode mode) { }
        public void Play() { }
        /// <summary>
        /// Marks only the graph invalid; playables made for it stay valid, while Unity destroys
        /// them with the graph.
        /// </summary>
        public void Destroy() { if (m_node != null) m_node.m_destroyed = true; }
        public bool Connect(Playable source, int sourceOutputPort, Playable destination, int destinationInputPort)
        {
            if (!source.IsValid() || !destination.IsValid() || destinationInputPort < 0 || destinationInputPort >= destination.m_node.m_inputs.Count) return false;
            destination.m_node.m_inputs[destinationInputPort] = source; return true;
        }
        public void Disconnect(Playable input, int inputPort) { if (input.IsValid() && inputPort >= 0 && inputPort < input.m_node.m_inputs.Count) input.m_node.m_inputs[inputPort] = default; }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public partial struct AnimationPlayableOutput
    {
        private Playable m_source;
        private float m_weight;
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput { m_weight = 1f };
        public void SetSourcePlayable(Playable value) => m_source = value;
        public void SetWeight(float value) => m_weight = value;
    }

    public partial struct AnimationMixerPlayable
    {
        private Playable m_playable;
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount) => new AnimationMixerPlayable { m_playable = new Playable { m_node = new PlayableNode(inputCount) } };
        public Playable GetInput(int inputPort) => m_playable.IsValid() && inputPort >= 0 && inputPort < m_playable.m_node.m_inputs.Count ? m_playable.m_node.m_inputs[inputPort] : default;
        public void SetInputWeight(int inputIndex, float weight) { if (m_playable.IsValid() && inputIndex >= 0 && inputIndex < m_playable.m_node.m_weights.Count) m_playable.m_node.m_weights[inputIndex] = weight; }
        public static implicit operator Playable(AnimationMixerPlayable playable) => playable.m_playable;
    }

    public partial struct AnimationClipPlayable
    {
        private Playable m_playable;
        private AnimationClip m_clip;
        private bool m_footIK;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { m_playable = new Playable { m_node = new PlayableNode(0) }, m_clip = clip };
        public void SetTime(double value) { if (m_playable.m_node != null) m_playable.m_node.m_time = value; }
        public void SetApplyFootIK(bool value) => m_footIK = value;
        public static implicit operator Playable(AnimationClipPlayable playable) => playable.m_playable;
    }
}
