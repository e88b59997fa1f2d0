/*
 * Plays a looping charge hum from an AudioSource on a child of the caster while a spell charges,
 * with volume and pitch following a heat value. The audio types are found by name, and the static
 * constructor compiles expression-tree delegates for the setters and for Play and Stop. If either
 * type is missing, the delegates stay null and constructing a hum does nothing. Set chooses a clip
 * from the spell's hum kind and the sound settings, starts playback and gives ChargeEnvelope a
 * target volume. The envelope eases the volume toward that target, or toward zero after Stop, and
 * stops the source once it is silent. Clips come from MagicAudioBank through Preload and Clear.
 */
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
using System;
using System.Linq.Expressions;
using System.Reflection;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.CastingPresentation
{
    internal sealed class CastingHum : IDisposable
    {
        private static readonly Type SourceType;
        private static readonly Type ClipType;
        internal static readonly Action<Component, bool> SetLoop;
        internal static readonly Action<Component, float> SetSpatialBlend;
        internal static readonly Action<Component, float> SetMinDistance;
        internal static readonly Action<Component, float> SetMaxDistance;
        internal static readonly Action<Component, float> SetVolume;
        internal static readonly Action<Component, float> SetPitch;
        internal static readonly Action<Component, object> SetClip;
        internal static readonly Action<Component> PlayAudio;
        internal static readonly Action<Component> StopAudio;
        private static readonly PropertyInfo MixerGroupProp;

        private GameObject _object;
        private Component _source;
        private ChargeEnvelope _envelope;
        private int _kind;

        static CastingHum()
        {
            SourceType = Type.GetType("UnityEngine.AudioSource, UnityEngine.AudioModule");
            ClipType = Type.GetType("UnityEngine.AudioClip, UnityEngine.AudioModule");
            // When either type is missing, every delegate and MixerGroupProp stays null. The
            // instance constructor checks the same two types before it invokes any of them.
            if (SourceType == null || ClipType == null)
            {
                return;
            }
            SetLoop = CreatePropSetter<bool>("loop");
            SetSpatialBlend = CreatePropSetter<float>("spatialBlend");
            SetMinDistance = CreatePropSetter<float>("minDistance");
            SetMaxDistance = CreatePropSetter<float>("maxDistance");
            SetVolume = CreatePropSetter<float>("volume");
            SetPitch = CreatePropSetter<float>("pitch");
            MixerGroupProp = SourceType.GetProperty("outputAudioMixerGroup");
            PlayAudio = CreateMethodCaller("Play");
            StopAudio = CreateMethodCaller("Stop");

            ParameterExpression targetParam = Expression.Parameter(typeof(Component), "target");
            ParameterExpression valParam = Expression.Parameter(typeof(object), "clip");
            // The clip arrives as object because its type is known only at runtime. The compiled
            // Convert casts it to AudioClip at each call.
            SetClip = Expression.Lambda<Action<Component, object>>(
                Expression.Call(Expression.Convert(targetParam, SourceType), SourceType.GetProperty("clip").GetSetMethod(), Expression.Convert(valParam, ClipType)),
                targetParam, valParam
            ).Compile();
        }

        /// <summary>
        /// Builds a delegate that casts the Component to the audio source type and calls the named
        /// property's setter. T must match the property's type, or building the expression throws.
        /// </summary>
        private static Action<Component, T> CreatePropSetter<T>(string propName)
        {
            ParameterExpression targetParam = Expression.Parameter(typeof(Component), "target");
            ParameterExpression valParam = Expression.Parameter(typeof(T), "val");
            return Expression.Lambda<Action<Component, T>>(
                Expression.Call(Expression.Convert(targetParam, SourceType), SourceType.GetProperty(propName).GetSetMethod(), valParam),
                targetParam, valParam
            ).Compile();
        }

        private static Action<Component> CreateMethodCaller(string methodName)
        {
            ParameterExpression targetParam = Expression.Parameter(typeof(Component), "target");
            return Expression.Lambda<Action<Component>>(
                Expression.Call(Expression.Convert(targetParam, SourceType), SourceType.GetMethod(methodName, Type.EmptyTypes)),
                targetParam
            ).Compile();
        }

        internal CastingHum(Transform owner)
        {
            // With no audio types, a headless game or no owner, _source stays null, so Set returns
            // at once. Dispose then has nothing to stop or destroy.
            if (SourceType == null || ClipType == null || ElementalVfxRpc.Headless || owner == null)
            {
                return;
            }
            Preload();
            _object = new GameObject("MT_CastingHum");
            _object.transform.SetParent(owner, false);
            // Parented without keeping world position, so this is 1.4 above the owner's origin in
            // local space.
            _object.transform.localPosition = Vector3.up * 1.4f;
            _source = _object.AddComponent(SourceType);
            SetLoop.Invoke(_source, true);
            // Mostly 3D sound, audible between 2 and 25 units. The source starts at volume 0 and
            // only the envelope raises it.
            SetSpatialBlend.Invoke(_source, 0.8f);
            SetMinDistance.Invoke(_source, 2f);
            SetMaxDistance.Invoke(_source, 25f);
            SetVolume.Invoke(_source, 0f);
            if (AudioMan.instance != null && MixerGroupProp != null)
            {
                // The mixer group is set through reflection to the game's ambient mixer, and only
                // when both AudioMan and the property exist.
                MixerGroupProp.SetValue(_source, AudioMan.instance.m_ambientMixer, null);
            }
            _envelope = _object.AddComponent<ChargeEnvelope>();
            _envelope.Source = _source;
            // The envelope stays disabled until the first Set calls Activate.
            _envelope.enabled = false;
        }

        internal static void Preload()
        {
            MagicAudioBank.Preload();
        }

        internal void Set(string spellId, float heat)
        {
            if (_source == null)
            {
                return;
            }
            ChargeHumKind kind = SpellPresentationRules.HumOf(spellId);
            bool stone = kind == ChargeHumKind.Stone;
            bool fire = kind == ChargeHumKind.Fire;
            // A clipKind of 0 means silence. Stone gives 1 when ChargeHum > 0. Fire gives 1 +
            // min(FireHum, 5) when FireHum > 0, so FireHum 3 gives 4 and FireHum 9 gives 6. Every
            // other kind gives 0.
            int clipKind = stone ? (MagicSoundSettings.ChargeHum > 0 ? 1 : 0) : fire && MagicSoundSettings.FireHum > 0 ? 1 + Mathf.Min(MagicSoundSettings.FireHum, 5) : 0;
            if (clipKind == 0)
            {
                Stop();
                return;
            }
            // The clip is swapped only when the kind changes. A hum that was merely stopped
            // replays its current clip. _kind starts at 0, so the first non-zero kind always loads
            // a clip.
            if (_kind != clipKind || !_envelope.IsPlaying)
            {
                if (_kind != clipKind)
                {
                    StopAudio.Invoke(_source);
                    SetClip.Invoke(_source, MagicAudioBank.Charge(clipKind));
                    _kind = clipKind;
                }
                PlayAudio.Invoke(_source);
                _envelope.IsPlaying = true;
            }
            heat = Mathf.Clamp01(heat);
            // For fire, the target volume runs linearly from 0.55 to 0.95. For other kinds it is
            // 0.65 times heat to the power 0.8, so heat 0.5 gives about 0.37.
            _envelope.Target = fire ? Mathf.Lerp(0.55f, 0.95f, heat) : Mathf.Lerp(0f, 0.65f, Mathf.Pow(heat, 0.8f));
            _envelope.Activate();
            // For fire, pitch runs from 0.8 to 1.5. For other kinds it is lerp(100, 1800, heat) /
            // 720, clamped to 0.12 through 3: heat 0 gives about 0.14, heat 0.5 about 1.32, and
            // heat 1 gives 2.5.
            float rise = fire ? Mathf.Lerp(0.8f, 1.5f, heat) : Mathf.Clamp(Mathf.Lerp(100f, 1800f, heat) / 720f, 0.12f, 3f);
            SetPitch.Invoke(_source, rise);
        }

        /// <summary>
        /// Only clears Active. The envelope then fades out and stops the source once the volume
        /// reaches zero.
        /// </summary>
        internal void Stop()
        {
            if (_envelope != null)
            {
                _envelope.Active = false;
            }
        }

        public void Dispose()
        {
            if (_envelope != null)
            {
                // Clearing Source first makes the envelope disable itself instead of driving a
                // source that is being stopped and destroyed.
                _envelope.Source = null;
            }
            if (_source != null)
            {
                StopAudio.Invoke(_source);
            }
            if (_object != null)
            {
                UnityEngine.Object.Destroy(_object);
            }
            _object = null;
            _source = null;
            _envelope = null;
            _kind = 0;
        }

        internal static void Clear()
        {
            MagicAudioBank.Clear();
        }

        private sealed class ChargeEnvelope : MonoBehaviour
        {
            internal Component Source;
            internal bool Active;
            internal bool IsPlaying;
            internal float Target;
            private float _current;

            internal void Activate()
            {
                Active = true;
                if (!enabled)
                {
                    enabled = true;
                }
            }

            private void Update()
            {
                if (Source == null)
                {
                    enabled = false;
                    return;
                }
                // The volume level rises at 12 per second while active and falls at 3 per second
                // otherwise, so fading from 0.65 takes about 0.22 s.
                _current = Mathf.MoveTowards(_current, Active ? Target : 0f, Time.deltaTime * (Active ? 12f : 3f));
                // The applied volume is the envelope level times the HumVolume setting.
                SetVolume.Invoke(Source, _current * MagicSoundSettings.HumVolume);
                // Once inactive and silent, the source is stopped and the component disables
                // itself; the next Activate enables it again.
                if (!Active && _current <= 0f)
                {
                    if (IsPlaying)
                    {
                        IsPlaying = false;
                        StopAudio.Invoke(Source);
                    }
                    enabled = false;
                }
            }

            /// <summary>
            /// Disabling or destroying the component silences a playing source and resets the
            /// level, so the next activation fades in from zero.
            /// </summary>
            private void OnDisable()
            {
                Active = false;
                _current = 0f;
                if (Source != null && IsPlaying)
                {
                    IsPlaying = false;
                    SetVolume.Invoke(Source, 0f);
                    StopAudio.Invoke(Source);
                }
            }
        }
    }
}
