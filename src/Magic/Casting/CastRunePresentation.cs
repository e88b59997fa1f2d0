/*
 * Draws orbiting rune glyphs around casters with IMGUI, using a fixed pool of 128 slots on a
 * single component per non-dedicated client. Show packs a color into an int and sends it, with a
 * duration, through a routed RPC. Receive validates it and emits only for the caster's owner or
 * the local player. ShowLocal and ClearLocal bypass the network. Emit fills free or expired slots,
 * OnGUI animates and draws them, and Release keeps the live count in step so OnGUI can return
 * early when nothing is alive.
 */
using System;
using UnityEngine;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Kernel;
using PRIRONOR.Magic.Runtime;
using PRIRONOR.Visuals;

namespace PRIRONOR.Magic.Casting
{
    /// Local-first rune particles with authoritative routed delivery.
    internal sealed class CastRunePresentation : MonoBehaviour
    {
        private const string Rpc = "MT_Magic_CastRunes_v2";
        private const string Alphabet = "ABDEFGHIKLMNORSTUVXZ";
        /// <summary>
        /// Shared by all casters. When every slot holds an unexpired rune, Emit places fewer runes
        /// than asked.
        /// </summary>
        private const int Capacity = 128;
        /// <summary>
        /// Received durations above this are dropped.
        /// </summary>
        private const float MaxDuration = 6f;
        private struct Rune
        {
            internal bool Alive; internal Transform Target; internal GUIContent Glyph;
            internal float Start, Lifetime, Angle, Radius, Height, Spin, Size;
            internal Color Color;
        }
        private readonly Rune[] _runes = new Rune[Capacity];
        private readonly GUIContent[] _glyphs = new GUIContent[Alphabet.Length];
        /// <summary>
        /// Emit is the only place this is incremented and Release the only place it is decremented.
        /// </summary>
        private int _alive;
        /// <summary>
        /// Indexed by the numeric MagicSchool value; see SchoolColor.
        /// </summary>
        private static readonly Color[] SchoolColors = {
            new Color(1f, 0.45f, 0.2f), new Color(0.35f, 0.6f, 1f), new Color(0.5f, 0.95f, 0.7f),
            new Color(0.75f, 0.55f, 0.3f), new Color(0.5f, 1f, 0.5f), new Color(0.75f, 0.9f, 0.3f),
            new Color(0.95f, 0.85f, 0.5f), new Color(0.78f, 0.64f, 1f), new Color(0.75f, 0.5f, 1f)
        };
        private static CastRunePresentation _instance;
        /// <summary>
        /// Lets RegisterNetwork register once per router instance, and again if the router is
        /// replaced.
        /// </summary>
        private static ZRoutedRpc _router;

        internal static void Attach(GameObject host)
        {
            // Dedicated servers get no component, so IsEnabled stays false there.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            if (_instance == null && host != null) _instance = host.AddComponent<CastRunePresentation>();
        }

        internal static void RegisterNetwork()
        {
            if (ZRoutedRpc.instance == null || _router == ZRoutedRpc.instance) return;
            _router = ZRoutedRpc.instance;
            _router.Register<ZDOID, int, float>(Rpc, Receive);
        }

        internal static Color SchoolColor(MagicSchool school)
        {
            var index = (int)school;
            // Schools outside the table fall back to red.
            return index >= 0 && index < SchoolColors.Length ? SchoolColors[index] : new Color(0.85f, 0.15f, 0.2f);
        }
        internal static void Show(Character caster, Color color, float duration)
            => Send(caster, RuneColorPacking.Pack(color.r, color.g, color.b), duration);
        internal static void ShowLocal(Character caster, Color color, float duration)
        {
            if (IsEnabled && caster != null) _instance.Emit(caster, RuneColorPacking.Pack(color.r, color.g, color.b), duration);
        }
        internal static void ClearLocal(Character caster)
        {
            // A zero duration makes Emit release this caster's runes instead of adding any.
            if (_instance != null && caster != null) _instance.Emit(caster, 0, 0f);
        }
        internal static void SetColor(Character caster, Color color)
        {
            // Only recolors runes already alive for this caster and adds none.
            if (_instance == null || caster == null) return;
            var target = caster.transform;
            for (var i = 0; i < Capacity; i++)
                if (_instance._runes[i].Alive && _instance._runes[i].Target == target)
                    _instance._runes[i].Color = color;
        }

        private static void Send(Character caster, int packedColor, float duration)
        {
            if (caster == null || !IsEnabled) return;
            RegisterNetwork();
            // Without a router, the runes are drawn locally only.
            if (_router != null) { MagicProfiler.CountRpc(); _router.InvokeRoutedRPC(0L, Rpc,
                caster.GetZDOID(), packedColor, duration); }
            else _instance.Emit(caster, packedColor, duration);
        }

        /// Applies the owner's authoritative color and schedule to all clients.
        private static void Receive(long sender, ZDOID id, int packedColor, float duration)
        {
            // Rejects invalid packed colors and NaN, infinite, negative or over-long durations
            // before any lookup.
            if (!IsEnabled || !RuneColorPacking.IsValid(packedColor) || float.IsNaN(duration)
                || float.IsInfinity(duration) || duration < 0f || duration > MaxDuration) return;
            var instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            var caster = instance != null ? instance.GetComponent<Character>() : null;
            // Accepts a color only from the caster's owner, or for the local player.
            if (caster != null && (caster.GetOwner() == sender || caster == Player.m_localPlayer))
                _instance.Emit(caster, packedColor, duration);
        }

        private static bool IsEnabled
        {
            get
            {
                return _instance != null && _instance.isActiveAndEnabled
                    && MTMagicPlugin.Current != null && MTMagicPlugin.Current.isActiveAndEnabled;
            }
        }
        private void Awake()
        {
            useGUILayout = false;
            // Each alphabet letter is rendered to a glyph once, and runes pick from that cache.
            for (var i = 0; i < _glyphs.Length; i++) _glyphs[i] = RuneGlyphPainter.Glyph(Alphabet[i]);
        }

        private void Emit(Character caster, int packedColor, float duration)
        {
            var target = caster.transform;
            // A non-positive duration clears this caster's runes and stops there.
            if (duration <= 0f)
            {
                for (var i = 0; i < Capacity; i++)
                    if (_runes[i].Alive && _runes[i].Target == target) Release(ref _runes[i]);
                return;
            }
            if (caster.IsDead() || !MagicVfxSettings.CustomEffects) return;
            // Rune count: a duration of 2 gives 4 + 10 = 14, a duration of 3 gives 19, which is
            // clamped to 16, and anything up to 1 gives 6.
            var count = duration > 1f ? Mathf.Clamp(Mathf.RoundToInt(4f + duration * 5f), 1, 16) : 6;
            RuneColorPacking.Unpack(packedColor, out var red, out var green, out var blue);
            var color = new Color(red, green, blue, 1f);
            var now = Time.time;
            for (int i = 0, emitted = 0; i < Capacity && emitted < count; i++)
            {
                // A slot is kept only if its rune is alive, has a target and has not run out.
                // Runes with a future start count as unexpired.
                if (_runes[i].Alive && _runes[i].Target != null && now < _runes[i].Start + _runes[i].Lifetime)
                    continue;
                // Releasing an expired but still-alive slot before overwriting it keeps _alive
                // from being counted twice.
                Release(ref _runes[i]);
                // Long durations scatter start times across duration − 0.6 seconds. Short ones
                // stagger each rune by 0.04 seconds.
                _runes[i] = new Rune {
                    Alive = true, Target = target, Glyph = _glyphs[UnityEngine.Random.Range(0, _glyphs.Length)],
                    Start = Time.time + (duration > 1f ? UnityEngine.Random.Range(0f, duration - 0.6f) : emitted * 0.04f),
                    Lifetime = UnityEngine.Random.Range(0.9f, 1.4f), Angle = UnityEngine.Random.Range(0f, 360f),
                    Radius = UnityEngine.Random.Range(0.7f, 1.1f), Height = UnityEngine.Random.Range(0.6f, 1.6f),
                    Spin = UnityEngine.Random.Range(60f, 110f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f),
                    Size = UnityEngine.Random.Range(0.8f, 1.25f), Color = color };
                _alive++;
                emitted++;
            }
        }

        private void OnGUI()
        {
            if (_alive == 0 || !RuneGlyphPainter.Begin(out var camera)) return;
            var now = Time.time;
            for (var i = 0; i < Capacity; i++)
            {
                ref var rune = ref _runes[i];
                if (!rune.Alive) continue;
                if (rune.Target == null) { Release(ref rune); continue; }
                var progress = (now - rune.Start) / rune.Lifetime;
                // A negative progress means a delayed rune has not started yet.
                if (progress < 0f) continue;
                if (progress >= 1f) { Release(ref rune); continue; }
                var position = rune.Target.position;
                if (!RuneGlyphPainter.InRange(camera, position)) continue;
                // Spin is in degrees per second, multiplied by the seconds elapsed since start.
                var angle = (rune.Angle + rune.Spin * progress * rune.Lifetime) * Mathf.Deg2Rad;
                position.x += Mathf.Cos(angle) * rune.Radius;
                position.y += rune.Height + progress * 0.6f;
                position.z += Mathf.Sin(angle) * rune.Radius;
                // Alpha rises over the first sixth and then fades. At progress 0.1 it is min(1,
                // 0.6) × 0.9 = 0.54.
                RuneGlyphPainter.Draw(camera, position, rune.Glyph, rune.Color,
                    Mathf.Min(1f, progress * 6f) * (1f - progress), rune.Size);
            }
            RuneGlyphPainter.End();
        }

        private void Release(ref Rune rune)
        {
            // Guards against double release, which would drive _alive below the real count.
            if (!rune.Alive) return;
            rune.Alive = false;
            rune.Target = null;
            _alive--;
        }
        internal static void ClearAll()
        {
            if (_instance == null) return;
            for (int i = 0; i < Capacity; i++) _instance.Release(ref _instance._runes[i]);
        }
        private void OnDisable() => ClearAll();
        /// <summary>
        /// Only the registered instance clears the static reference.
        /// </summary>
        private void OnDestroy() { ClearAll(); if (_instance == this) _instance = null; }
    }
}
