/*
 * Creates a per-player looping voice drone and fades it in and out while a spell is being cast.
 * The constructor builds a child audio object through reflection and sets its volume to zero. Set
 * decides whether the murmur should sound: it is off when the setting is Off, and the runic chant
 * takes the voice when that is enabled. Set picks a male or female clip and starts playback, and
 * the nested Envelope component ramps the volume each frame and stops playback once it is silent.
 * The two clips are synthesized once, cached in static fields and shared by every instance until
 * Clear destroys them.
 */
namespace PRIRONOR.Magic.Execution.CastingPresentation;

using HarmonyLib;
using PRIRONOR.Magic.Execution.Vfx;
using System;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Each caster's own breath: a synthesized voice stretched into a low drone
/// (<see cref="MurmurSynthesis"/>).
/// Spatial, so other casters hear the incantation too; steady, because a
/// murmur that warbles stops being ominous and becomes comical.
/// </summary>
internal sealed class CastingMurmur : IDisposable  {

    /// <summary>
    /// Both types are resolved by assembly-qualified name. If either is missing, the constructor
    /// returns early and the instance stays inert.
    /// </summary>
    private static readonly Type SourceType = Type.GetType("UnityEngine.AudioSource, UnityEngine.AudioModule");
    private static readonly Type ClipType = Type.GetType("UnityEngine.AudioClip, UnityEngine.AudioModule");
    /// <summary>
    /// Lazily created clips shared by all casters. They are typed as object because the clip type
    /// is only known through reflection.
    /// </summary>
    private static object _male;
    private static object _female;

    private readonly Player _player;
    private GameObject _object;
    private Component _source;
    private Envelope _envelope;
    private object _clip;
    private RunicChant _chant;
    internal CastingMurmur(Player player) {

        // Any early return here leaves _envelope null. Set and SetCharge then do nothing, and
        // Dispose only clears fields.
        if (SourceType == null || ClipType == null || CastingHum.SetVolume == null
        || ElementalVfxRpc.Headless || player == null) {
            return;
        }
        _player = player;
        _chant = RunicChant.Attach(player.transform);
        _object = new GameObject("MT_CastingMurmur");
        _object.transform.SetParent(player.transform, false);
        // Places the emitter about head height above the player's origin, so the spatial source
        // sounds from the caster's head rather than the feet.
        _object.transform.localPosition = Vector3.up * 1.6f;
        _source = _object.AddComponent(SourceType);

        CastingHum.SetLoop.Invoke(_source, true);
        CastingHum.SetSpatialBlend.Invoke(_source, 1f);
        var rolloff = SourceType.GetProperty("rolloffMode");
        if (rolloff != null) {
            rolloff.SetValue(_source, Enum.ToObject(rolloff.PropertyType, 1), null); //1 = linear
        }
        // Spatial blend 1 makes the source fully 3D. With the linear rolloff it is loudest within
        // 2 units and fades to nothing at 16.
        CastingHum.SetMinDistance.Invoke(_source, 2f);
        CastingHum.SetMaxDistance.Invoke(_source, 16f);
        CastingHum.SetVolume.Invoke(_source, 0f);

        // The Envelope starts disabled and the source starts at volume 0. Nothing is heard until
        // Set(true) enables the Envelope.
        _envelope = _object.AddComponent<Envelope>();
        _envelope.Source = _source;
        _envelope.enabled = false;
    }

    private static readonly AccessTools.FieldRef<VisEquipment, int> ModelIndex =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_modelIndex");

    internal void Set(bool active) {

        if (_envelope == null) {
            return;
        }
        if (active && MagicSoundSettings.Murmur == MurmurVoice.Off) {
            active = false;
        }
        //The Runic Chant owns the voice when both are enabled.
        var chant = active && MagicSoundSettings.RunicChant && RunicChant.Available;
        if (_chant != null) {
            _chant.Set(chant);
        }
        if (chant) {
            active = false;
        }
        if (!active) {
            if (_envelope.Active) {
                _envelope.Active = false;
            }
            return;
        }
        // An already active murmur keeps its current clip, so a change of voice setting only
        // applies the next time the murmur is activated.
        if (_envelope.Active) {
            return;
        }
        var clip = Clip(this.IsFemale());
        if (clip == null) {
            return;
        }
        // A voice change while the old clip is still fading out stops it at once before swapping
        // clips. Otherwise the new clip would resume from the old clip's playhead.
        if (_clip != clip) {
            if (_envelope.Playing) {
                CastingHum.StopAudio.Invoke(_source);
                _envelope.Playing = false;
            }
            CastingHum.SetClip.Invoke(_source, clip);
            _clip = clip;
        }
        if (!_envelope.Playing) {
            // Playback starts at a random point within the clip rather than at zero, so casters
            // who begin together do not start on the same sample.
            var length = (float) ClipType.GetProperty("length").GetValue(clip, null);
            SourceType.GetProperty("time")?.SetValue(_source, UnityEngine.Random.Range(0f, length), null);
            CastingHum.PlayAudio.Invoke(_source);
            _envelope.Playing = true;
        }
        _envelope.Active = true;
        // Setting Active before enabling the Envelope means its first Update already ramps toward
        // the setting's volume instead of toward zero.
        _envelope.enabled = true;
    }

    internal void SetCharge(float heat) {
        if (_chant != null) {
            _chant.SetCharge(heat);
        }
    }

    /// <summary>
    /// Clearing Source first makes a still-running Envelope disable itself on its next Update
    /// rather than touch a stopped source.
    /// </summary>
    public void Dispose() {

        if (_chant != null) {
            UnityEngine.Object.Destroy(_chant.gameObject);
        }
        _chant = null;
        if (_envelope != null) {
            _envelope.Source = null;
        }
        if (_source != null) {
            CastingHum.StopAudio.Invoke(_source);
        }
        if (_object != null) {
            UnityEngine.Object.Destroy(_object);
        }
        _object = null;
        _source = null;
        _envelope = null;
        _clip = null;
    }

    /// <summary>
    /// Destroys the shared clips. The next Clip call resynthesizes them, so this can be called
    /// while instances still exist.
    /// </summary>
    internal static void Clear() {

        if (_male is UnityEngine.Object m) UnityEngine.Object.Destroy(m);
        if (_female is UnityEngine.Object f) UnityEngine.Object.Destroy(f);
        _female = null;
        _male = null;
        RunicChant.Clear();
    }

    private bool IsFemale() {
        switch (MagicSoundSettings.Murmur) {
            case MurmurVoice.Female:
                return true;
            case MurmurVoice.Male:
                return false;
            default:
                //Character settings: model index 0 male, 1 female.
                var equipment = _player != null ? _player.GetComponent<VisEquipment>() : null;
                return equipment != null && ModelIndex(equipment) == 1;
        }
    }

    /// <summary>
    /// Synthesizes and caches each voice on first use. For example, the first female request
    /// creates and stores _female, and later requests return that same object.
    /// </summary>
    private static object Clip(bool female) {
        if (female) {
            return _female ?? (_female = Create(MurmurSynthesis.Voice(true), "MT_MurmurFemale"));
        }
        return _male ?? (_male = Create(MurmurSynthesis.Voice(false), "MT_MurmurMale"));
    }

    private static object Create(float[] samples, string name) {
        var clip = ClipType.GetMethod("Create", new[] {
            typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool)
        })?.Invoke(null, new object[] { name, samples.Length, 1, 22050, false });
        ClipType.GetMethod("SetData", new[] { typeof(float[]), typeof(int) })
            ?.Invoke(clip, new object[] { samples, 0 });
        return clip;
    }

    /// <summary>
    /// Per-frame volume ramp for one murmur. Active is the target state set by CastingMurmur.Set,
    /// and Playing records whether the source has been told to play.
    /// </summary>
    private sealed class Envelope : MonoBehaviour {

        internal Component Source;
        internal bool Active;
        internal bool Playing;
        private float _volume;

        private void Update() {

            if (Source == null) {
                this.enabled = false;
                return;
            }
            //Ease in slowly and out faster: the whisper swells up to meet
            //the charge ring rather than popping on.
            var target = this.Active ? MagicSoundSettings.MurmurVolume : 0f;
            // With a murmur volume of 0.6, the swell takes 0.4 s at 1.5 per second and the fade
            // takes 0.2 s at 3 per second.
            _volume = Mathf.MoveTowards(_volume, target, Time.deltaTime * (this.Active ? 1.5f : 3f));
            CastingHum.SetVolume.Invoke(this.Source, _volume);
            // The Envelope disables itself once the fade is nearly silent. It keeps running while
            // Active so it can track changes to the volume setting.
            if (!this.Active && _volume <= 0.001f) {
                if (this.Playing) {
                    CastingHum.StopAudio.Invoke(this.Source);
                    this.Playing = false;
                }
                this.enabled = false;
            }
        }

        private void OnDisable() {
            // While the murmur is wanted, disabling leaves the playing state alone. Volume and
            // playback are only reset when the murmur was already fading or is gone.
            if (this.Active || Source == null) {
                return;
            }
            //Out of the world (death/teleport): the source goes with the caster.
            _volume = 0f;
            CastingHum.SetVolume.Invoke(Source, 0f);
            if (this.Playing) {
                CastingHum.StopAudio.Invoke(Source);
                this.Playing = false;
            }
        }
    }

}
