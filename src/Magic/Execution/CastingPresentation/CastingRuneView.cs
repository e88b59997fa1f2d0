/*
 * Draws floating rune glyphs around this object through immediate-mode GUI while a spell is being
 * recited or read. Begin fills the recital sequence from a spell's display name, and Update then
 * spawns one of its glyphs every Every seconds in the current color. Read queues name glyphs in
 * each spell's power color and spawns them faster, and overlapping reads share and extend one
 * window. All glyphs live in a fixed pool of Max slots: Update expires them, and OnGUI positions
 * and fades each live one every frame. The component disables itself once nothing is reciting,
 * reading or alive.
 */
using System.Collections.Generic;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Visuals;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.CastingPresentation;

internal sealed class CastingRuneView : MonoBehaviour
{
    /// <summary>
    /// One pooled glyph. Reading glyphs come from Read and spiral inward to converge, while recital
    /// glyphs drift outward and upward.
    /// </summary>
    private struct Letter
    {
        public bool Alive;
        public bool Reading;
        public GUIContent Glyph;
        public Color Color;
        /// <summary>
        /// Born and EndTime are Time.time values. Angle is in degrees, and Radius and Height are
        /// world offsets from the transform.
        /// </summary>
        public float Born;
        public float EndTime;
        public float Angle;
        public float Radius;
        public float Height;
        public float Size;
    }

    /// <summary>
    /// Pool capacity: while all 48 slots are alive, Spawn drops new glyphs.
    /// </summary>
    private const int Max = 48;
    /// <summary>
    /// Life is a recital glyph's lifetime and Every its spawn interval. OnGUI also uses Every as
    /// the sway amplitude and the fade-in fraction. ReleaseFade is both the seconds released glyphs
    /// take to vanish after Stop and the life fraction where reading glyphs begin to converge.
    /// </summary>
    private const float Life = 1.6f, Every = 0.15f, ReleaseFade = 0.7f;

    private readonly Letter[] _letters = new Letter[Max];
    private readonly List<GUIContent> _spell = new(32), _reading = new(64);
    private readonly List<Color> _readingColors = new(64);

    private Color _color;
    private bool _reciting;
    private int _nextLetter, _nextRead, _aliveCount;
    private float _next;

    private float _readStart, _readEnd, _readNext;
    private float _readDuration = 1f;
    /// <summary>
    /// Stays at -1 until a recital is stopped, so Released is false for every glyph.
    /// </summary>
    private float _stoppedAt = -1f;

    private void Awake()
    {
        // Starts disabled, so Update and OnGUI cost nothing until Begin or Read enables the
        // component.
        useGUILayout = false;
        enabled = false;
    }

    internal void Begin(MagicSpellDefinition spell)
    {
        if (spell == null) return;

        _spell.Clear();
        AppendName(spell, _spell, null, Color.white);
        // A name with no letters leaves the view untouched.
        if (_spell.Count == 0) return;

        _color = MagicPowerColor.Of(spell);
        // Restarts the recital from the first letter and keeps glyphs that are already alive.
        _nextLetter = 0;
        _reciting = true;
        enabled = true;
    }

    internal void SetColor(Color color)
    {
        _color = color;
        // Only live recital glyphs are recolored, so reading glyphs keep their per-spell color.
        for (var i = 0; i < Max; i++)
            if (_letters[i].Alive && !_letters[i].Reading) _letters[i].Color = color;
    }

    internal void Stop()
    {
        // The time is recorded only when a running recital stops, so repeated calls don't push the
        // release fade back.
        if (_reciting) _stoppedAt = Time.time;
        _reciting = false;
    }

    internal void Read(MagicSpellDefinition spell, float duration)
    {
        if (spell == null) return;

        var now = Time.time;
        // A fresh window starts once 70% of the current one has passed, which is the same cutoff
        // Update uses for spawning. Example: start 10 and duration 2 give a cutoff of 11.4. A call
        // at 11 with duration 1 appends instead and gives a duration of max(2, 1 + 0.6) = 2.
        if (now >= _readStart + _readDuration * 0.7f)
        {
            _reading.Clear();
            _readingColors.Clear();
            _nextRead = 0;
            _readStart = now;
            _readDuration = Mathf.Max(0.5f, duration);
        }
        else _readDuration = Mathf.Max(_readDuration, now - _readStart + duration * 0.6f);

        // Glyph and color lists grow together, so index k in one matches index k in the other,
        // which Update relies on.
        AppendName(spell, _reading, _readingColors, MagicPowerColor.Of(spell));
        // Glyphs already spawned keep their old EndTime; only later spawns get the extended end.
        _readEnd = _readStart + _readDuration;
        if (_reading.Count > 0) enabled = true;
    }

    private static void AppendName(MagicSpellDefinition spell, List<GUIContent> into, List<Color> colors, Color color)
    {
        var name = Tr.Get(spell.DisplayNameKey).ToUpperInvariant();
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            // Spaces, digits and punctuation produce no glyph.
            if (!char.IsLetter(c)) continue;
            into.Add(RuneGlyphPainter.Glyph(c));
            colors?.Add(color);
        }
    }

    private void Update()
    {
        var now = Time.time;
        // Reading spawns stop at 70% of the window, leaving the rest for the glyphs to converge.
        var reading = now < _readStart + _readDuration * 0.7f && _reading.Count > 0;

        if (reading && now >= _readNext)
        {
            _readNext = now + 0.08f;
            // Spawns every 0.08 s and cycles through the queued letters, wrapping with the modulo.
            var k = _nextRead++ % _reading.Count;
            Spawn(_reading[k], _readingColors[k], true, _readEnd,
                Random.Range(0.7f, 1.15f), Random.Range(0.4f, Life), Random.Range(0.9f, 1.3f));
        }

        if (_reciting && _spell.Count > 0 && now >= _next)
        {
            _next = now + Every;
            // The recital loops over the name and gives each glyph a fixed lifetime of Life.
            Spawn(_spell[_nextLetter++ % _spell.Count], _color, false, now + Life,
                Random.Range(0.55f, 1f), Random.Range(0.6f, 1.4f), Random.Range(0.8f, 1.25f));
        }

        var alive = 0;
        for (var i = 0; i < Max; i++)
        {
            if (!_letters[i].Alive) continue;
            // Once the recital is stopped, recital glyphs born at or before the stop die
            // ReleaseFade seconds later, even if Life has not run out.
            if (now >= _letters[i].EndTime || (!_letters[i].Reading && Released(_letters[i].Born) &&
                                                now - _stoppedAt >= ReleaseFade)) _letters[i].Alive = false;
            else alive++;
        }
        _aliveCount = alive;

        if (!_reciting && !reading && _aliveCount == 0) enabled = false;
    }

    private bool Released(float born) => !_reciting && _stoppedAt >= 0f && born <= _stoppedAt;

    private void Spawn(GUIContent glyph, Color color, bool reading, float endTime,
        float radius, float height, float size)
    {
        // Takes the first free slot.
        for (var i = 0; i < Max; i++)
        {
            if (_letters[i].Alive) continue;

            _letters[i] = new Letter
            {
                Alive = true,
                Reading = reading,
                Glyph = glyph,
                Color = color,
                Born = Time.time,
                EndTime = endTime,
                Angle = Random.Range(0f, 360f),
                Radius = radius,
                Height = height,
                Size = size
            };
            // Counted now so OnGUI draws the new glyph before Update recounts the pool.
            _aliveCount++;
            return;
        }
    }

    private void OnGUI()
    {
        // Every successful Begin on the painter is paired with End, including on the early return
        // below.
        if (_aliveCount == 0 || !RuneGlyphPainter.Begin(out var cam)) return;

        var chest = transform.position;
        if (!RuneGlyphPainter.InRange(cam, chest))
        {
            RuneGlyphPainter.End();
            return;
        }

        var now = Time.time;
        for (var i = 0; i < Max; i++)
        {
            ref var s = ref _letters[i];
            if (!s.Alive) continue;

            var age = now - s.Born;
            // Reading glyphs measure progress toward EndTime across the whole window, so glyphs
            // from one read converge together. Recital glyphs use age over Life.
            var life = s.Reading
                ? Mathf.Clamp01(1f - (s.EndTime - now) / _readDuration)
                : age / Life;

            var angle = (s.Angle + (s.Reading ? age * 160f : life * 140f)) * Mathf.Deg2Rad;
            // Converges over life 0.7 to 1. Example: at life 0.85 the InverseLerp gives 0.5 and
            // the SmoothStep gives 0.5, so the radius is halved and the height is halfway to 1.2.
            var converge = s.Reading ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(ReleaseFade, 1f, life)) : 0f;
            var ride = s.Reading ? s.Radius * (1f - converge) : s.Radius * (1f + 0.4f * life);
            var rise = s.Reading
                ? Mathf.Lerp(s.Height + Mathf.Sin(age * 2f + s.Angle) * Every, 1.2f, converge)
                : s.Height + life * 1.3f;
            // Reading glyphs fade in over 0.3 s and fade out over the last 8% of life. Recital
            // glyphs also scale down linearly during a release.
            var fade = s.Reading
                ? Mathf.Clamp01(age / 0.3f) * Mathf.Clamp01((1f - life) / 0.08f)
                : Mathf.Clamp01(life / Every) * Mathf.Clamp01((1f - life) / 0.35f) *
                  (Released(s.Born) ? Mathf.Clamp01(1f - (now - _stoppedAt) / ReleaseFade) : 1f);

            var pos = new Vector3(chest.x + Mathf.Cos(angle) * ride, chest.y + rise,
                chest.z + Mathf.Sin(angle) * ride);
            RuneGlyphPainter.Draw(cam, pos, s.Glyph, s.Color, fade, s.Size);
        }

        RuneGlyphPainter.End();
    }

    private void OnDisable()
    {
        _reciting = false;
        _readEnd = 0f;
        _aliveCount = 0;
        // Clears the pool so a later enable starts with no stale glyphs.
        for (var i = 0; i < Max; i++) _letters[i].Alive = false;
    }
}
