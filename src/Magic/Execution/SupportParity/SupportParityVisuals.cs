/*
 * Drives the visuals and timed effects of support spells. A static helper either forwards each
 * effect through ElementalVfxRpc.Send or draws it locally, depending on ElementalVfxRpc.IsPlaying.
 * A sanctuary object sends a heal pulse to nearby allies once a second for twenty seconds. Two
 * animated chains fly to a target, and the authoritative copy sends the seal only when they
 * arrive. A spinning cage is drawn around a sealed character until the seal runs out. The chain
 * and cage components create their own materials and destroy them in OnDestroy, while the chain
 * link texture is a static that Cleanup releases.
 */
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Progression;
using PRIRONOR.Magic.Runtime;
using UnityEngine;
namespace PRIRONOR.Magic.Execution.SupportParity;

internal static class SupportParityVisuals
{
    /// <summary>
    /// Harmony field accessor that reads VisEquipment's private m_rightItemInstance, the object
    /// held in the right hand, without reflection on every call.
    /// </summary>
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightItem = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
    /// <summary>
    /// Earliest Time.time at which another shield-hit flash may be sent. It is a single static
    /// shared by all allies, so a hit on one ally also holds back flashes on every other ally for
    /// 0.15 s.
    /// </summary>
    private static float _nextHitFlash;

    internal static void Sanctuary(Vector3 center, float radius, float seconds)
    {
        // When IsPlaying is false the effect is handed to ElementalVfxRpc.Send with its kind and
        // parameters. When it is true, the totem is built locally instead.
        if (!ElementalVfxRpc.IsPlaying)
            ElementalVfxRpc.Send(ElementalVisual.Sanctuary, center, Vector3.zero, radius, seconds);
        else SanctuaryTotemVisual.Create(center, radius, seconds);
    }

    internal static void Flash(Vector3 tip, float radius)
    {
        // Uses the same split as Sanctuary: with IsPlaying false, only the kind, position and
        // radius are sent, and everything below runs only on the IsPlaying path.
        if (!ElementalVfxRpc.IsPlaying) { ElementalVfxRpc.Send(ElementalVisual.Flash, tip, Vector3.zero, radius); return; }
        // Duration in seconds of the expanding sphere and particle burst. Later timings are
        // offsets from it.
        float pulse = 1.5f;
        WindVfx.LinesRing(tip, radius, 8, 2);
        FireVfx.Flash(tip, 30f, 14f, .45f, Color.white);
        FireVfx.Flash(tip, 12f, radius, pulse + .4f, new Color(1f, .97f, .85f));
        SpellSphereVisual.Create(tip, radius, pulse + .35f, new Color(1f, .97f, .85f), null, false, "MT_FlashExpansion", false, pulse, false, true, true, false, false);
        // Particle speeds are radius / pulse scaled 0.8 to 1, so the burst spreads to about the
        // sphere's radius over its life. For example, radius 6 gives speeds of 3.2 to 4 units/s
        // over lives of 1.5 to 1.7 s.
        MagicParticles.Spawn(tip, new MagicParticles.Config {
            ColorA = new Color(1f, 1f, 1f, .95f), ColorB = new Color(1f, .95f, .75f, .5f),
            LifeMin = pulse, LifeMax = pulse + .2f, SpeedMin = radius / pulse * .8f, SpeedMax = radius / pulse,
            SizeMin = .08f, SizeMax = .22f, Radius = .2f, Burst = 140, Grow = .3f });
    }

    internal static Vector3 StaffTip(Player caster)
    {
        // The staff tip is one unit along the held item's local up axis. If there is no
        // VisEquipment or no right-hand item, it falls back to 2.4 units above the player's root.
        VisEquipment gear = caster.GetComponent<VisEquipment>();
        GameObject staff = gear != null ? RightItem(gear) : null;
        if (staff != null) return staff.transform.position + staff.transform.up * 1f;
        return caster.transform.position + Vector3.up * 2.4f;
    }

    internal static void Fortress(Vector3 center, float radius, float seconds)
    {
        // The flash and ground wave are drawn locally on every call, and the honeycomb dome is
        // always sent through Send, with no IsPlaying check here.
        FireVfx.Flash(center + Vector3.up * 3f, 25f, 8f, .8f, new Color(1f, .85f, .4f));
        FireVfx.Wave(center, radius, .7f, new Color(1f, .92f, .6f, .9f), new Color(1f, .8f, .3f, .3f));
        ElementalVfxRpc.Send(ElementalVisual.Honeycomb, center, Vector3.zero, radius, seconds, 0, 0, new Color(1f, .82f, .35f, 1f));
    }

    internal static void SacredShield(Character ally, float seconds) =>
        AllyDome(ally, 1.3f, seconds, new Color(1f, .78f, .25f, 1f), true);

    /// <summary>
    /// Chooses the dome radius and colour by status kind. A null character or a duration of zero or
    /// less draws nothing, and any kind without a case, such as Seal, is ignored.
    /// </summary>
    internal static void BarrierShell(Character who, SupportStatusKind kind, float duration)
    {
        if (who == null || duration <= 0f) return;
        switch (kind)
        {
            case SupportStatusKind.Shield: AllyDome(who, 1.2f, duration, new Color(.55f, .8f, 1f, 1f), true); break;
            case SupportStatusKind.ArrowBarrier: AllyDome(who, 1.5f, duration, new Color(.3f, 1f, .85f, 1f), true); break;
            // SacredBarrier goes through SacredShield, so it shares that dome's 1.3 radius and
            // gold colour.
            case SupportStatusKind.SacredBarrier: SacredShield(who, duration); break;
            case SupportStatusKind.ReflectiveBarrier: AllyDome(who, 1.3f, duration, new Color(.85f, .65f, 1f, 1f), true); break;
            case SupportStatusKind.Fortress: AllyDome(who, 1.4f, duration, new Color(1f, .9f, .55f, 1f), true); break;
        }
    }

    /// <summary>
    /// Sends a SacredShield visual at the ally's current position together with the ally's ZDOID.
    /// The shatter flag travels as 1 or 0 in a float parameter slot.
    /// </summary>
    internal static void AllyDome(Character ally, float radius, float seconds, Color color, bool shatter)
    {
        if (ally == null) return;
        ElementalVfxRpc.Send(ElementalVisual.SacredShield, ally.transform.position, Vector3.zero,
            radius, seconds, shatter ? 1f : 0f, 0, color, default(Color), "", ally.GetZDOID());
    }

    internal static void AllyDomeHit(Character ally)
    {
        // Throttled by the shared _nextHitFlash, so at most one hit flash is sent per 0.15 s,
        // whichever ally is struck.
        if (ally == null || Time.time < _nextHitFlash) return;
        _nextHitFlash = Time.time + .15f;
        ElementalVfxRpc.Send(ElementalVisual.AllyShieldHit, ally.transform.position, Vector3.zero,
            0, 0, 0, 0, new Color(), new Color(), "", ally.GetZDOID());
    }

    /// <summary>
    /// Breaks are not throttled: every call with a non-null ally sends one.
    /// </summary>
    internal static void AllyDomeBreak(Character ally)
    {
        if (ally == null) return;
        ElementalVfxRpc.Send(ElementalVisual.AllyShieldBreak, ally.transform.position, Vector3.zero,
            0, 0, 0, 0, new Color(), new Color(), "", ally.GetZDOID());
    }

    internal static void Seal(Character target, float seconds)
    {
        if (target == null) return;
        // The duration rides in the radius parameter slot of Send. The cage itself is attached
        // only on the IsPlaying path.
        if (!ElementalVfxRpc.IsPlaying) { ElementalVfxRpc.Send(ElementalVisual.Seal, target.transform.position, Vector3.zero, seconds, 0, 0, 0, new Color(), new Color(), "", target.GetZDOID()); return; }
        SupportSealVisual.Attach(target, seconds);
    }
}

/// <summary>
/// Twenty-second healing zone of radius 8 around a fixed point. It fires one pulse at creation and
/// then one per accumulated second.
/// </summary>
internal sealed class SupportSanctuary : MonoBehaviour
{
    private Player _caster;
    private MagicSpellDefinition _spell;
    private float _power;
    private float _elapsed;
    private float _tick;
    private int _rank;
    /// <summary>
    /// Set after the first pulse that reached a wounded, locally owned ally, so a useful cast is
    /// recorded at most once per sanctuary.
    /// </summary>
    private bool _practiced;

    internal static void Create(Player caster, MagicSpellDefinition spell, float power, int rank, Vector3 center)
    {
        // The local totem is built here before SupportParityVisuals.Sanctuary is called, and that
        // call builds another one when IsPlaying is true.
        SanctuaryTotemVisual.Create(center, 8f, 20f);
        GameObject go = new GameObject("MT_Magic_Sanctuary");
        go.transform.position = center;
        SupportSanctuary s = go.AddComponent<SupportSanctuary>();
        s._caster = caster; s._spell = spell; s._power = power; s._rank = rank;
        SupportParityVisuals.Sanctuary(go.transform.position, 8f, 20f);
        // The immediate Tick gives an instant first pulse at cast time, before any Update runs.
        s.Tick();
    }

    private void Update()
    {
        // The zone ends as soon as the caster is gone, dead or no longer the owner, so pulses only
        // continue from the caster's owning client.
        if (_caster == null || _caster.IsDead() || !_caster.IsOwner())
        {
            Destroy(gameObject);
            return;
        }

        // Caps the time fed to the tick counter so that it never passes the 20 s window. For
        // example, a 0.5 s frame at _elapsed 19.8 adds only 0.2, so Update fires at most twenty
        // pulses in total.
        float dt = Mathf.Min(Time.deltaTime, Mathf.Max(0f, 20f - _elapsed));
        _elapsed += Time.deltaTime;
        _tick += dt;
        // A loop rather than an if, so that one long frame still fires every whole second that
        // passed.
        while (_tick >= 1f)
        {
            _tick -= 1f;
            using (MagicProfiler.Measure("SupportSanctuary.Tick")) Tick();
        }

        if (_elapsed >= 20f)
            Destroy(gameObject);
    }

    private void Tick()
    {
        List<Character> all = MagicQuery.All;
        for (int i = 0; i < all.Count; i++)
        {
            Character c = all[i];
            if (!SupportSpellTargets.IsAlly(_caster, c)) continue;
            // Squared-distance test against 64, which is the radius of 8 squared, avoiding a
            // square root per character.
            if ((c.transform.position - transform.position).sqrMagnitude > 64f) continue;
            // Measured before the heal is sent, so it reflects health before this pulse. Only
            // characters this client owns can count as wounded.
            bool wounded = c.IsOwner() && c.GetHealth() < c.GetMaxHealth() - .01f;
            // Every ally in range receives the pulse, wounded or not. The amount comes from
            // SupportSpellRules.HealAmount, scaled by power, rank and the target's max health.
            SupportTargetAuthority.Send(_caster, c, SupportOperation.HealPulse, SupportStatusKind.Shield,
                SupportSpellRules.HealAmount("santuario", _power, _rank, c.GetMaxHealth()), 0f);
            if (!_practiced && wounded) { _practiced = true; MagicProgressionRuntime.RecordUsefulCast(_caster, _spell); }
        }
    }

    private void OnDisable()
    {
        // Disabling the component ends the sanctuary outright rather than pausing it.
        Destroy(gameObject);
    }
}

/// <summary>
/// Two chains that travel from the caster's hand to a target, stay taut for TautSeconds, then fade
/// over FadeSeconds. The authoritative copy sends the actual seal when the chains arrive.
/// </summary>
internal sealed class SupportSealChains : MonoBehaviour
{
    private Player _caster;
    private Character _target;
    private bool _authoritative;
    private float _seconds;
    private float _trust;
    /// <summary>
    /// Time.time of arrival, or -1 while the chains are still in flight.
    /// </summary>
    private float _arrival = -1f;
    private Material _material;
    private LineRenderer[] _chains;
    private static Texture2D _tex;
    /// <summary>
    /// Current chain length along the hand-to-target line. It grows at Speed until it reaches the
    /// distance.
    /// </summary>
    private float _advance;
    /// <summary>
    /// Last known target centre. It stops updating once the target dies, so the chains keep
    /// pointing there while they fade.
    /// </summary>
    private Vector3 _targetPoint;
    private static readonly Color Tint = new Color(.55f, .85f, 1f, 1f);
    private const float Speed = 32f;
    private const float TautSeconds = .6f;
    private const float FadeSeconds = .35f;

    internal static bool Cast(Player caster, Character target, float seconds, float trust)
    {
        if (caster == null || target == null || !caster.IsOwner()) return false;
        // With custom effects off or on a headless instance there is no animation, so the seal is
        // sent at once. Otherwise it waits for the chains to arrive in Update.
        if (!MagicVfxSettings.CustomEffects || ElementalVfxRpc.Headless)
        { SupportTargetAuthority.Send(caster, target, SupportOperation.Seal, SupportStatusKind.Seal, trust, seconds); return true; }
        Show(caster, target, true, seconds, trust);
        return true;
    }

    internal static void Show(Player caster, Character target, bool authoritative = false,
        float seconds = 0f, float trust = 0f)
    {
        if (caster == null || target == null || ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) return;
        // Only the authoritative caller broadcasts SealChains with both ZDOIDs. Non-authoritative
        // calls just draw locally and never send the seal.
        if (authoritative)
            ElementalVfxRpc.Send(ElementalVisual.SealChains, caster.transform.position, Vector3.zero, 0, 0, 0, 0,
                new Color(), new Color(), "", caster.GetZDOID(), target.GetZDOID(), false);
        GameObject go = new GameObject("MT_Magic_SealChains");
        SupportSealChains s = go.AddComponent<SupportSealChains>();
        s._caster = caster; s._target = target; s._targetPoint = target.GetCenterPoint();
        s._authoritative = authoritative; s._seconds = seconds; s._trust = trust;
        // _material must be set before Chain is called below, because Chain reads
        // sharedMaterial.mainTextureScale and would throw on a null material.
        s._material = MagicMaterials.Counted(new Material(MagicMaterials.Particles(false, Links())));
        s._material.mainTextureScale = new Vector2(3f, 1f);
        s._chains = new[] { s.Chain(go.transform), s.Chain(go.transform) };
    }

    private LineRenderer Chain(Transform parent)
    {
        GameObject go = new GameObject("Chain");
        go.transform.SetParent(parent, false);
        LineRenderer line = go.AddComponent<LineRenderer>();
        // Sixteen points let each chain bend into the sag and spiral computed in Update.
        line.positionCount = 16;
        line.widthMultiplier = .16f;
        // Tile mode, together with the repeating link texture and the (3, 1) scale, repeats the
        // links along the chain's length.
        line.textureMode = LineTextureMode.Tile;
        line.numCapVertices = 2;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.sharedMaterial = _material;
        line.sharedMaterial.mainTextureScale = new Vector2(3f, 1f);
        line.startColor = line.endColor = Tint;
        return line;
    }

    private void OnDestroy()
    {
        if (_material != null) Destroy(_material);
    }

    private void Update()
    {
        // Before arrival, losing the target ends the chains. After arrival, only losing the caster
        // ends them early, so a target that dies mid-fade does not cut the fade short.
        if (_caster == null || _caster.IsDead() || (_arrival < 0f && (_target == null || _target.IsDead())))
        {
            Destroy(gameObject);
            return;
        }
        // Approximate right-hand position: 1.3 units up and 0.35 to the caster's right.
        Vector3 hand = _caster.transform.position + Vector3.up * 1.3f + _caster.transform.right * .35f;
        if (_target != null && !_target.IsDead()) _targetPoint = _target.GetCenterPoint();
        float distance = Vector3.Distance(hand, _targetPoint);
        if (_arrival < 0f)
        {
            _advance += Speed * Time.deltaTime;
            // Arrival time follows from Speed. For example, a target 16 units away is reached
            // after 0.5 s.
            if (_advance >= distance)
            {
                _advance = distance;
                _arrival = Time.time;
                MagicFx.Visual("fx_StaffShield_Hit", _targetPoint, 2f);
                // Rechecks target, owner and authority at the moment of arrival, because any of
                // them may have changed during flight.
                if (_authoritative && _target != null && !_target.IsDead() && _caster.IsOwner())
                    SupportTargetAuthority.Send(_caster, _target, SupportOperation.Seal, SupportStatusKind.Seal, _trust, _seconds);
            }
        }
        float arrival = _arrival < 0f ? 0f : Time.time - _arrival;
        // Total visible time after arrival is 0.6 + 0.35 = 0.95 s.
        if (arrival > TautSeconds + FadeSeconds)
        {
            Destroy(gameObject);
            return;
        }
        // Full opacity while taut, then linear fade. For example, 0.775 s after arrival gives 1 -
        // 0.175/0.35 = 0.5.
        float alpha = arrival <= TautSeconds ? 1f : 1f - (arrival - TautSeconds) / FadeSeconds;
        Vector3 direction = (_targetPoint - hand).normalized;
        Vector3 side = Vector3.Cross(direction, Vector3.up).normalized;
        // When the chain points almost straight up or down, the cross product with up is near
        // zero, so the caster's right axis is used instead.
        if (side.sqrMagnitude < .01f) side = _caster.transform.right;
        for (int c = 0; c < _chains.Length; c++)
        {
            LineRenderer chain = _chains[c];
            // The two chains use opposite signs so their spirals mirror each other.
            float sign = c == 0 ? 1f : -1f;
            int points = chain.positionCount;
            for (int i = 0; i < points; i++)
            {
                float progress = (float)i / (points - 1);
                float along = _advance * progress;
                // The sine is zero at both ends, so the hand and target ends stay fixed. The
                // middle bulges by 0.35 (the FadeSeconds value) in flight and by 0.06 once taut.
                float sag = (_arrival < 0f ? FadeSeconds : .06f) * Mathf.Sin(progress * Mathf.PI);
                float spin = progress * 10f + Time.time * 8f;
                Vector3 offset = (side * Mathf.Cos(spin) + Vector3.up * Mathf.Sin(spin)) * sag * sign;
                chain.SetPosition(i, hand + direction * along + offset);
            }
            Color c2 = new Color(Tint.r, Tint.g, Tint.b, alpha);
            chain.startColor = chain.endColor = c2;
            // Both chains share one material, so this scroll offset is the same for both. The
            // links scroll at speed 4 in flight and 0.5 once taut.
            chain.sharedMaterial.mainTextureOffset = new Vector2(-Time.time * (_arrival < 0f ? 4f : .5f), 0f);
        }
    }

    /// <summary>
    /// Releases the static link texture. The next Links call rebuilds it.
    /// </summary>
    internal static void Cleanup()
    {
        if (_tex != null) Destroy(_tex);
        _tex = null;
    }
    /// <summary>
    /// Builds a 64×16 alpha mask once and caches it. The left 32 columns draw an elliptical ring, a
    /// link seen face-on, and the right 32 draw a horizontal bar, a link seen edge-on.
    /// </summary>
    private static Texture2D Links()
    {
        if (_tex != null) return _tex;
        _tex = new Texture2D(64, 16, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Repeat
        };
        for (int y = 0; y < 16; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                float alpha;
                float v = (y + .5f) / 16f * 2f - 1f;
                if (x < 32)
                {
                    // Dividing by Speed, which is 32, maps each 32-pixel half onto u from -1 to 1.
                    // For example, x = 0 gives about -0.98.
                    float u = (x + .5f) / Speed * 2f - 1f;
                    float r = Mathf.Sqrt(u * u / .9f + v * v / .75f);
                    // Alpha peaks where the ellipse distance r is 0.78 and falls to zero 0.2 away
                    // on either side, which gives a hollow ring.
                    alpha = Mathf.Clamp01(1f - Mathf.Abs(r - .78f) / .2f);
                }
                else
                {
                    float u = (x - 32 + .5f) / Speed * 2f - 1f;
                    // Bar alpha fills the middle 85% of the half's width and fades to zero at 30%
                    // of the height either side of centre.
                    alpha = Mathf.Abs(u) < .85f ? Mathf.Clamp01(1f - Mathf.Abs(v) / .3f) : 0f;
                }
                _tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }
        _tex.Apply();
        return _tex;
    }
}

/// <summary>
/// Cage of rings and vertical bars that follows a sealed character until its end time or the
/// character's death. It is sized from the character's collider.
/// </summary>
internal sealed class SupportSealVisual : MonoBehaviour
{
    private static readonly Color Blue = new Color(.35f, .7f, 1f);
    private Character _target;
    private Light _light;
    private Material _material;
    private float _until;
    private float _radius;
    private float _height;
    private float _born;
    private readonly List<LineRenderer> _rings = new List<LineRenderer>();
    private readonly List<LineRenderer> _bars = new List<LineRenderer>();
    /// <summary>
    /// Relative heights of the three rings. Rings are indexed by position here, so there must be no
    /// more rings than entries.
    /// </summary>
    private static readonly float[] Heights = { .05f, .5f, .95f };

    public static void Attach(Character target, float seconds)
    {
        if (target == null || !MagicVfxSettings.CustomEffects || ElementalVfxRpc.Headless) return;
        GameObject go = new GameObject("MT_SelloJaula");
        SupportSealVisual v = go.AddComponent<SupportSealVisual>();
        v._target = target;
        v._until = Time.time + seconds;
        v._born = Time.time;
        Collider box = target.GetComponentInChildren<Collider>();
        // Uses the first child collider's world bounds, or 1×2×1 when the character has none.
        Vector3 size = box != null ? box.bounds.size : new Vector3(1f, 2f, 1f);
        // Radius and height are clamped to [0.8, 4] and [1.2, 6]. For example, a 1×2×1 box gives
        // radius 0.7, clamped up to 0.8, and height 2.2.
        v._radius = Mathf.Clamp(Mathf.Max(size.x, size.z) * .7f, .8f, 4f);
        v._height = Mathf.Clamp(size.y * 1.1f, 1.2f, 6f);
        for (int i = 0; i < 3; i++) v._rings.Add(v.Line(64, .07f, true));
        for (int i = 0; i < 8; i++) v._bars.Add(v.Line(2, .04f, false));
        v._light = new GameObject("Light").AddComponent<Light>();
        v._light.transform.SetParent(go.transform, false);
        v._light.color = Blue;
        v._light.shadows = LightShadows.None;
        v._light.range = v._radius * 4f;
        v._light.intensity = 2f;
    }

    private LineRenderer Line(int points, float width, bool loop)
    {
        GameObject go = new GameObject("Line");
        go.transform.SetParent(transform, false);
        LineRenderer line = go.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.loop = loop;
        line.positionCount = points;
        // The first Line call creates the material, and later calls reuse it, so every line shares
        // one material that OnDestroy destroys.
        line.sharedMaterial = _material ?? (_material = MagicMaterials.New(MagicMaterials.Tex("heal_streak"), Blue));
        line.startColor = line.endColor = Blue;
        line.widthMultiplier = width;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        return line;
    }

    private void OnDestroy()
    {
        if (_material != null) Destroy(_material);
    }

    private void LateUpdate()
    {
        if (_target == null || _target.IsDead() || Time.time > _until)
        {
            Destroy(gameObject);
            return;
        }
        Vector3 center = _target.transform.position;
        transform.position = center;
        _light.transform.position = center + Vector3.up * _height * .5f;
        // The cage grows from zero to full size over the first 0.3 s.
        float grow = Mathf.Clamp01((Time.time - _born) / .3f);
        float fade = _until - Time.time;
        // During the last second it blinks between 0.4 and 1 times the remaining time. For
        // example, with 0.5 s left at the top of the blink, the alpha is 0.5.
        float pulse = fade < 1f ? (Mathf.PingPong(Time.time * 6f, 1f) * .6f + .4f) * fade : 1f;
        Color color = new Color(Blue.r, Blue.g, Blue.b, pulse);
        _light.intensity = 2f * pulse;
        float radius = _radius * grow;
        for (int r = 0; r < _rings.Count; r++)
        {
            LineRenderer ring = _rings[r];
            // Even-numbered rings turn at 60°/s and odd-numbered ones at -80°/s.
            float dir = Time.time * (r % 2 == 0 ? 60f : -80f) * Mathf.Deg2Rad;
            float height = _height * Heights[r] * grow;
            for (int i = 0; i < ring.positionCount; i++)
            {
                float angle = dir + (float)i / ring.positionCount * Mathf.PI * 2f;
                // An eight-lobed wobble of 6% of the radius keeps the rings from reading as
                // perfect circles.
                float wobble = radius * (1f + .06f * Mathf.Sin(angle * 8f));
                ring.SetPosition(i, center + new Vector3(Mathf.Cos(angle) * wobble, height, Mathf.Sin(angle) * wobble));
            }
            ring.startColor = ring.endColor = color;
        }
        // The eight bars orbit at 25°/s and run from 5% to 95% of the cage height.
        float spin = Time.time * 25f * Mathf.Deg2Rad;
        for (int i = 0; i < _bars.Count; i++)
        {
            float angle = spin + (float)i / _bars.Count * Mathf.PI * 2f;
            Vector3 dir2 = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            _bars[i].SetPosition(0, center + dir2 + Vector3.up * _height * .05f * grow);
            _bars[i].SetPosition(1, center + dir2 + Vector3.up * _height * .95f * grow);
            _bars[i].startColor = _bars[i].endColor = color;
        }
    }
}
