/*
 * Client-side view of one club thunder effect, drawn with electric strokes or LineRenderers. Play
 * creates a view and adds it to the static Active list; a None look instead stops the persistent
 * views that match a caster and group. LateUpdate moves the points every frame and ends the view
 * when its time runs out or its tracked characters die, and OnDestroy frees the strokes and
 * removes the view from Active. Sounds are throttled per caster through the shared SoundAt table.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Presentation;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs.Thunder;

internal sealed class ThunderView : MonoBehaviour
{
    /// <summary>
    /// Play uses this list to cap view counts and to find views to end. OnDestroy removes entries
    /// from it.
    /// </summary>
    private static readonly List<ThunderView> Active = new();
    private static readonly AnimationCurve Width = AnimationCurve.Constant(0f, 1f, 1f);
    private static readonly AnimationCurve PoleWidth = new(
        new Keyframe(0f, 0.28f),
        new Keyframe(0.22f, 1f),
        new Keyframe(0.5f, 0.72f),
        new Keyframe(0.78f, 1f),
        new Keyframe(1f, 0.28f));
    /// <summary>
    /// Camera.main is cached once per frame and shared by all views.
    /// </summary>
    private static int _cameraFrame = -1;
    private static Camera _cachedCamera;
    private static readonly Color Violet = new(0.7f, 0.3f, 1f);
    private static readonly Color Blue = new(0.45f, 0.8f, 1f);
    private static readonly Color Gold = new(1f, 0.8f, 0.3f);
    private static readonly Color Bolt = new(0.306f, 0.569f, 0.929f);
    /// <summary>
    /// Stores, for each caster, the time before which no new thunder sound may play.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> SoundAt = new();
    private readonly List<LineRenderer> _lines = new(3);
    private readonly List<SwordLightningStroke> _electric = new(3);
    private ZDOID _casterId;
    private long _group;
    private ThunderLook _look;
    private float _ends, _duration, _width;
    private Character _a, _b, _caster;
    private WeaponEmission _mace;
    private Vector3 _from, _to;
    private Vector3[][] _paths;
    private float _nextJag;

    /// <summary>
    /// These are the looks that a later None message for the same caster and group can end early.
    /// </summary>
    private bool Persistent => _look is ThunderLook.Stake or ThunderLook.Link or ThunderLook.Positive or ThunderLook.Negative or ThunderLook.Charge or ThunderLook.Residual or ThunderLook.GravityLink;
    private static Character Actor(ZDOID id)
    {
        var o = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
        return o != null ? o.GetComponent<Character>() : null;
    }

    internal static void Play(ZDOID caster, long group, ThunderLook look, Vector3 from, Vector3 to, float width, float seconds, ZDOID a, ZDOID b)
    {
        // A None look is the end signal. It creates no view and only stops matching persistent
        // views.
        if (look == ThunderLook.None)
        {
            for (int i = Active.Count - 1; i >= 0; i--)
                if (Active[i] != null && Active[i].Persistent && Active[i]._casterId == caster && Active[i]._group == group) Active[i].Stop();
            return;
        }
        if (Jotunn.Managers.GUIManager.IsHeadless()) return;
        PlaySound(caster, look, from, to);
        if (!SwordPresentationConfig.SlashEffects) return;
        // When 96 views are active, new Arc, Positive, Negative and GravityLink views are skipped.
        if (Active.Count >= 96 && look is ThunderLook.Arc or ThunderLook.Positive or ThunderLook.Negative or ThunderLook.GravityLink) return;
        var o = new GameObject("MT_ClubThunder_" + look);
        var v = o.AddComponent<ThunderView>();
        v._casterId = caster; v._group = group; v._look = look; v._from = from; v._to = to; v._width = width;
        // The duration is at least 0.05 s, so the fade divisor in LateUpdate is never zero.
        v._duration = Mathf.Max(.05f, seconds); v._ends = Time.time + v._duration;
        v._a = Actor(a); v._b = Actor(b); v._caster = Actor(caster);
        Active.Add(v);
        // The view stops when the caster dies. OnDestroy removes this handler.
        if (v._caster != null) v._caster.m_onDeath += v.Stop;
        v.Build();
    }

    private static void PlaySound(ZDOID caster, ThunderLook look, Vector3 from, Vector3 to)
    {
        if (!SwordPresentationConfig.AbilitySounds || look is not ThunderLook.Arc and not ThunderLook.Bolt and not ThunderLook.Burst
            and not ThunderLook.Stake and not ThunderLook.Fissures and not ThunderLook.Sonic) return;
        // Sounds for one caster are spaced at least 0.2 s apart.
        if (SoundAt.TryGetValue(caster, out float ready) && Time.time < ready) return;
        SoundAt[caster] = Time.time + .2f;
        if (look is ThunderLook.Arc or ThunderLook.Fissures or ThunderLook.Sonic)
        {
            SwordSourceAudio.Play(from, "trueno");
            return;
        }
        // Bolt plays its sound at the target and the other looks at the origin. If the vanilla
        // effect cannot spawn, source audio plays instead.
        Vector3 point = look == ThunderLook.Bolt ? to : from;
        if (!SwordVanillaFx.Spawn("sfx_weapons_lightning_impact", point, 1f, 8f))
            SwordSourceAudio.Play(point, "trueno");
        if (look == ThunderLook.Bolt)
            SwordVanillaFx.Spawn("sfx_thunder", point, 1f, 6f);
    }

    private void Line(int points)
    {
        // Every look except these four gets an electric stroke, and these four get a LineRenderer.
        // _lines and _electric hold a null in the unused slot, so the same index matches in both
        // lists.
        if (_look is not ThunderLook.Gravity and not ThunderLook.GravityLink and not ThunderLook.Positive and not ThunderLook.Negative)
        {
            _lines.Add(null);
            _electric.Add(new SwordLightningStroke(transform, points, _width, Bolt));
            return;
        }
        var line = SwordVisualResources.NewLine(transform, true,
            _look == ThunderLook.Positive || _look == ThunderLook.Negative ? PoleWidth : Width);
        line.positionCount = points;
        line.widthMultiplier = _width;
        if (_look is ThunderLook.Positive or ThunderLook.Negative)
            line.sharedMaterial = SwordVisualResources.AirRibbon ?? line.sharedMaterial;
        line.startColor = Color.Lerp(Blue, Color.white, .5f); line.endColor = Blue;
        _lines.Add(line); _electric.Add(null);
    }

    private void Build()
    {
        if (_look is ThunderLook.Charge or ThunderLook.Gravity or ThunderLook.GravityLink && _caster is Humanoid human)
            _mace = WeaponEmission.Capture(human);
        // Gravity uses two lines: the first runs from the mace to the target and the second is a
        // small ring around the mace.
        if (_look == ThunderLook.Gravity) { Line(13); Line(13); return; }
        if (_look == ThunderLook.Sonic) return;
        if (_look is ThunderLook.Bolt or ThunderLook.Burst)
        {
            Vector3 point = _look == ThunderLook.Bolt ? _to : _from;
            SwordElementalVisuals.GroundBranches(point + Vector3.up * .08f);
            // The second, 9-point stroke becomes a branch from the main bolt in LateUpdate.
            if (_look == ThunderLook.Bolt) { Line(13); Line(9); _electric[0].Jagged(_from, _to, .45f); }
            SwordVanillaFx.Spawn("fx_chainlightning_hit", point, 1f, .4f);
            return;
        }
        if (_look == ThunderLook.Charge)
        {
            if (_caster != null) ArcaneAuraParticles.Attach(transform, _caster, Blue, _duration);
            Line(13);
            return;
        }
        if (_look == ThunderLook.Fissures)
        {
            _paths = ThunderPaths.Create();
            ThunderPaths.Sample(_paths, _from, _to);
            for (int l = 0; l < _paths.Length; l++)
            {
                Line(13);
                // Fissures calls Line once per lane, so lane l owns stroke l.
                for (int k = 0; k < 13; k++) _electric[l].SetPoint(k, _paths[l][k]);
                // Earth spikes are placed at points 3, 6, 9 and 12 of each lane.
                for (int k = 3; k < 13; k += 3)
                    SwordEarthSpikeVisual.Create(_paths[l][k], .2f, .7f, .65f, 8f, false);
            }
            return;
        }
        // Positive gets two 7-point pole lines, one spread across the screen and one up it.
        // Negative gets one.
        Line(_look is ThunderLook.Positive or ThunderLook.Negative ? 7 : 13);
        if (_look == ThunderLook.Positive) Line(7);
        if (_look == ThunderLook.Burst) { Line(13); Line(13); }
    }

    private void LateUpdate()
    {
        if (Time.time >= _ends) { Stop(); return; }
        if (_look is ThunderLook.Positive or ThunderLook.Negative && (_a == null || _a.IsDead()))
        { Stop(); return; }
        // The view fades over its last 0.2 s, or over its whole life if that is shorter. With 0.1
        // s left out of 0.2 s, the fade is 0.5.
        float fade = Mathf.Clamp01((_ends - Time.time) / Mathf.Min(.2f, _duration));
        // The endpoints follow characters a and b while they can be found, and otherwise stay at
        // the fixed positions.
        Vector3 start = _a != null ? _a.GetCenterPoint() : _from;
        Vector3 end = _b != null ? _b.GetCenterPoint() : _to;
        if (_look == ThunderLook.Charge)
        {
            start = _mace != null ? _mace.Point : _from;
            end = start + Vector3.up * 1.1f;
        }
        if (_look == ThunderLook.Link && (_a == null || _b == null || _a.IsDead() || _b.IsDead())
            || _look == ThunderLook.GravityLink && (_a == null || _a.IsDead()))
        { Stop(); return; }
        // Jagged strokes are reshaped at most every 0.055 s. Between reshapes they are only
        // refreshed.
        bool jaggedFrame = Time.time >= _nextJag;
        if (jaggedFrame) _nextJag = Time.time + .055f;
        for (int i = 0; i < _lines.Count; i++)
        {
            var electric = _electric[i];
            if (electric is not null)
            {
                electric.Fade(fade);
                if (_look == ThunderLook.Fissures) electric.Refresh();
                else if (_look == ThunderLook.Residual)
                    for (int p = 0; p < 13; p++)
                    {
                        // Residual traces a flat ring with a 0.7 radius, 0.1 above the start
                        // point.
                        float a = p / 12f * Mathf.PI * 2f;
                        electric.SetPoint(p, start + new Vector3(Mathf.Sin(a) * .7f, .1f, Mathf.Cos(a) * .7f));
                    }
                else if (jaggedFrame)
                {
                    float distance = Vector3.Distance(start, end);
                    if (_look == ThunderLook.Bolt && i == 1)
                    {
                        // The branch leaves the main bolt somewhere between 35% and 60% of its
                        // length and heads about 60% of the way toward the end, with a random
                        // offset.
                        Vector3 branch = Vector3.Lerp(start, end, UnityEngine.Random.Range(.35f, .6f));
                        electric.Jagged(branch, branch + (end - branch) * .6f + UnityEngine.Random.insideUnitSphere * distance * .25f, distance * .05f);
                    }
                    else electric.Jagged(start, end, Mathf.Clamp(distance * .08f, .08f, .6f));
                }
                else electric.Refresh();
                continue;
            }
            var line = _lines[i];
            Color c = _look == ThunderLook.Gravity || _look == ThunderLook.GravityLink ? Violet
                : _look == ThunderLook.Positive ? Gold : Blue;
            c.a = fade; line.startColor = c;
            line.endColor = _look == ThunderLook.Link ? new Color(1f, .8f, .3f, fade) : c;
            if (_look == ThunderLook.Fissures) continue;
            if (_look is ThunderLook.Positive or ThunderLook.Negative)
            {
                if (_cameraFrame != Time.frameCount) { _cameraFrame = Time.frameCount; _cachedCamera = Camera.main; }
                var cam = _cachedCamera != null ? _cachedCamera.transform : null;
                var right = cam != null ? cam.right : Vector3.right;
                var up = cam != null ? cam.up : Vector3.up;
                var mace = start + Vector3.up * .9f;
                bool column = i == 0;
                var spread = column ? right : up;
                var twist = column ? up : right;
                float phase = column ? .35f : 1.25f;
                for (int p = 0; p < line.positionCount; p++)
                {
                    // For 7 points, f runs from 0 to 1 in sixths, spreading 0.4 m centred on a
                    // point 0.9 above start.
                    float f = p / (float)(line.positionCount - 1);
                    float twisted = Mathf.Sin(p * 2.1f + phase) * .014f + Mathf.Sin(p * 3.7f + phase) * .006f;
                    line.SetPosition(p, mace + spread * ((f - .5f) * .4f) + twist * twisted);
                }
                continue;
            }
            if (_look is ThunderLook.Gravity or ThunderLook.GravityLink)
            {
                // Gravity lines start at the mace emission point when one was captured.
                // GravityLink ends at character a.
                start = _mace != null ? _mace.Point : _from;
                end = _look == ThunderLook.GravityLink && _a != null ? _a.GetCenterPoint() : _to;
                if (_look == ThunderLook.Gravity && i == 1)
                {
                    for (int p = 0; p < 13; p++)
                    {
                        float a = p / 12f * Mathf.PI * 2f;
                        line.SetPosition(p, start + new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * .25f);
                    }
                    continue;
                }
            }
            if (_look == ThunderLook.Burst) end = start + Quaternion.Euler(0f, i * 120f, 0f) * Vector3.forward * 1.5f;
            var along = end - start;
            var side = Vector3.Cross(along.normalized, Vector3.up);
            if (side.sqrMagnitude < .01f) side = Vector3.right;
            for (int p = 0; p < line.positionCount; p++)
            {
                float f = p / (float)(line.positionCount - 1);
                // The side wobble is 0.12 at most and goes through zero at both ends, because of
                // sin(fπ).
                Vector3 point = Vector3.Lerp(start, end, f) + side * Mathf.Sin(Time.time * 45f + p * 2.4f) * .12f * Mathf.Sin(f * Mathf.PI);
                if (_look == ThunderLook.Residual)
                    point = start + new Vector3(Mathf.Sin(f * Mathf.PI * 2f) * .7f, .1f, Mathf.Cos(f * Mathf.PI * 2f) * .7f);
                line.SetPosition(p, point);
            }
        }
    }
    /// <summary>
    /// Disabling stops further LateUpdate calls before the object is destroyed.
    /// </summary>
    private void Stop()
    {
        enabled = false;
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        if (_caster != null) _caster.m_onDeath -= Stop;
        for (int i = 0; i < _electric.Count; i++)
            _electric[i]?.Dispose();
        Active.Remove(this);
    }

    /// <summary>
    /// Stops every active view and resets all sound throttles.
    /// </summary>
    internal static void ClearAll()
    {
        for (int i = Active.Count - 1; i >= 0; i--)
            if (Active[i] != null) Active[i].Stop();
        SoundAt.Clear();
    }
}
