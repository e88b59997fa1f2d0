/*
 * ClubGravityPulse is a component added to the caster for one pulse that pushes out or pulls in.
 * Start snapshots the characters from SwordQuery.All and broadcasts the visuals through
 * ClubGravityPulseRpc. FixedUpdate then checks each snapshot target once as the ring radius from
 * ClubGravityRules sweeps. A reached target takes optional damage and gets an attract or repel
 * motion. If the pulse stops early, OnDisable sends a cancel motion to every reached target. The
 * RPC handler is registered on each Game start and replays the visuals on other clients after
 * checking the values.
 */
using HarmonyLib;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs;

internal sealed class ClubGravityPulse : MonoBehaviour
{
    private static readonly int Walls = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    private Humanoid _caster;
    private ItemDrop.ItemData _weapon;
    private Character[] _targets;
    private bool[] _reached;
    private HitData _hit;
    private Vector3 _center;
    private float _radius, _age, _damage;
    private bool _inward, _complete;

    /// <summary>
    /// A pulse that is disabled but not yet destroyed counts as inactive, so Cancel frees the
    /// caster at once.
    /// </summary>
    internal static bool Active(Humanoid player)
    {
        var pulse = player != null ? player.GetComponent<ClubGravityPulse>() : null;
        return pulse != null && pulse.enabled;
    }

    internal static void Cancel(Humanoid player)
    {
        var pulse = player != null ? player.GetComponent<ClubGravityPulse>() : null;
        // Disabling first runs OnDisable right away, which cancels the motions already given to
        // reached targets.
        if (pulse != null) { pulse.enabled = false; Destroy(pulse); }
    }

    internal static bool Start(Humanoid player, float radius, bool inward, float damage)
    {
        // Refuses to start without weapon shared data, while a pulse is already running, or while
        // the stand effect is capturing.
        if (player == null || player.GetCurrentWeapon()?.m_shared == null || Active(player) ||
            player.GetSEMan()?.GetStatusEffect(ClubStandEffect.Hash) is ClubStandEffect { IsCapturing: true }) return false;
        var pulse = player.gameObject.AddComponent<ClubGravityPulse>();
        pulse._hit = new HitData();
        pulse._caster = player;
        pulse._weapon = player.GetCurrentWeapon();
        pulse._center = player.transform.position;
        pulse._radius = radius;
        pulse._inward = inward;
        pulse._damage = damage;
        // Copies the query into a fixed snapshot. Characters that appear later are ignored, and
        // _reached stays index-aligned with _targets.
        var queried = SwordQuery.All;
        pulse._targets = new Character[queried.Count];
        pulse._reached = new bool[queried.Count];
        for (var i = 0; i < queried.Count; i++) pulse._targets[i] = queried[i];
        ClubGravityPulseRpc.Broadcast(pulse._center + Vector3.up, radius, inward);
        MacePowerPresentation.Pulse(player, pulse._center + Vector3.up, 0.7f);
        return true;
    }

    private void FixedUpdate()
    {
        // Ends the pulse if the caster loses ownership, dies, teleports, staggers or switches
        // weapon. Because _complete is still false, OnDisable then cancels the motions.
        if (_caster == null || !_caster.IsOwner() || _caster.IsDead() || _caster.IsTeleporting() || _caster.IsStaggering() || _caster.GetCurrentWeapon() != _weapon)
        { enabled = false; Destroy(this); return; }
        _age += Time.fixedDeltaTime;
        var radius = ClubGravityRules.PulseRadius(_age, _radius, _inward);
        for (var i = 0; i < _targets.Length; i++)
        {
            var target = _targets[i];
            if (_reached[i] || !ClubHostility.Hostile(_caster, target)) continue;
            var delta = target.transform.position - _center;
            var distance = Vector3.ProjectOnPlane(delta, Vector3.up).magnitude;
            // An outward pulse reaches a target only once the growing ring touches its edge. For
            // example, with radius 10 at age 0.65 the ring is at 5, so a target 6 m away with
            // radius 0.5 waits. An inward pulse checks only the full radius, so it reaches every
            // in-range target on the first step.
            if (distance > _radius + target.GetRadius() || Mathf.Abs(delta.y) > 3.2f ||
                (!_inward && distance - target.GetRadius() > radius) ||
                Physics.Linecast(_center + Vector3.up, target.GetCenterPoint(), Walls, QueryTriggerInteraction.Ignore)) continue;
            // Marking the target first ensures each snapshot entry is processed at most once per
            // pulse.
            _reached[i] = true;
            if (_damage > 0f)
            {
                // One HitData is reused across targets and refilled each time. Weapon damage is
                // scaled by _damage, and stagger is 0 against players and 3 against others.
                _hit.m_damage = _weapon.GetDamage();
                _hit.m_point = target.GetCenterPoint();
                _hit.m_dir = _inward ? -delta.normalized : delta.normalized;
                _hit.m_skill = _weapon.m_shared.m_skillType;
                _hit.m_staggerMultiplier = target.IsPlayer() ? 0f : 3f;
                _hit.m_damage.Modify(_damage);
                _hit.SetAttacker(_caster);
                if (_caster is Player) WeaponTalents.Hit(target, _hit, false);
                target.Damage(_hit);
            }
            var anchor = _center;
            // An outward pulse anchors the repel to the full rim in the target's direction. A
            // target standing at the centre uses the caster's forward direction instead.
            if (!_inward) anchor += (distance > 0.01f ? Vector3.ProjectOnPlane(delta, Vector3.up).normalized : _caster.transform.forward) * _radius;
            ClubEnemyMotion.Trigger(target, _inward ? ClubEnemyMotion.Kind.GravityAttract : ClubEnemyMotion.Kind.GravityRepel,
                anchor, ClubGravityRules.PulseDuration - _age + 0.25f, _caster);
        }
        if (_age < ClubGravityRules.PulseDuration) return;
        // _complete is set before disabling, so a pulse that runs to the end never sends cancel
        // motions.
        _complete = true; enabled = false; Destroy(this);
    }

    private void OnDisable()
    {
        if (_complete || _targets == null) return;
        for (var i = 0; i < _targets.Length; i++)
            if (_reached[i] && _targets[i] != null)
                ClubEnemyMotion.Trigger(_targets[i], ClubEnemyMotion.Kind.CancelGravityPulse, _center, 0.12f, _caster);
    }
}

internal static class ClubGravityPulseRpc
{
    private const string Rpc = "MT_Weapons_GravityPulse_v1";
    private static ZRoutedRpc _router;
    internal static void Register()
    {
        // Registers again only when the router instance changes, which avoids a duplicate handler
        // within one session.
        if (ZRoutedRpc.instance == null || _router == ZRoutedRpc.instance) return;
        _router = ZRoutedRpc.instance;
        _router.Register<Vector3, float, bool>(Rpc, Receive);
    }
    internal static void Broadcast(Vector3 center, float radius, bool inward)
    {
        // The visuals play locally first and then go to every peer through the router. Receive
        // drops the caster's own echo, so they are not shown twice.
        Register(); Show(center, radius, inward); _router?.InvokeRoutedRPC(0L, Rpc, center, radius, inward);
    }
    private static void Receive(long sender, Vector3 center, float radius, bool inward)
    {
        if (ZNet.instance != null && sender == ZNet.GetUID()) return;
        // Drops non-finite values and radii outside 1 to the zone radius before any visuals run.
        if (!Finite(center.x) || !Finite(center.y) || !Finite(center.z) || !Finite(radius) || radius < 1f || radius > ClubGravityRules.ZoneRadius) return;
        Show(center, radius, inward);
    }
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    internal static void Show(Vector3 center, float radius, bool inward)
    {
        ClubBubbleVisual.Pulse(center, radius, inward);
        ClubRockPool.SpawnGravityRocks(center, radius, inward, 0f);
        ClubAirFronts.Radial(center, radius, inward, true);
        if (SwordPresentationConfig.AbilitySounds) ClubGuardAudio.PlayGravityPulse(center, true);
    }
}

/// <summary>
/// Runs Register after each Game.Start so the handler exists once the routed RPC instance is up.
/// </summary>
[HarmonyPatch(typeof(Game), "Start")]
internal static class ClubGravityPulseRegistration
{
    private static void Postfix() => ClubGravityPulseRpc.Register();
}
