/*
 * Runs Raven Step's short teleport for the local player and its effects for every observer. A
 * SetControls prefix turns attack into confirm, and block or secondary attack into cancel, while
 * aiming; a StartAttack prefix blocks swings while the step is active. RavenStepOperation sends a
 * start event through RavenStepNetwork, waits 0.16 s, moves the body to the checked destination,
 * then sends an end event, or sends one when stopped early. RavenStepNetwork is added to every
 * Player on Awake; it plays those events locally and broadcasts them so other peers replay the
 * hide, burst and trail.
 */
using HarmonyLib;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Weapons.GameAccess;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Localization;
using PRIRONOR.Weapons.Presentation;
using Jotunn.Managers;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
namespace PRIRONOR.Weapons.Knives;
/// <summary>Swallow attack input while Raven Step aims; block or secondary attack cancels it.</summary>
[HarmonyPatch(typeof(Player), "SetControls")]
internal static class RavenStepControlsPatch
{
    static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
        ref bool block, ref bool blockHold)
    {
        if (__instance != Player.m_localPlayer) return;
        var runtime = MTSwordPlugin.Current?.Session?.RavenStep;
        if (runtime == null) return;
        // After a confirming press, attack input stays swallowed until both attack and attackHold
        // are released, so that press cannot also start a swing.
        if (runtime.AwaitingPrimaryRelease) {
            if (!attack && !attackHold) runtime.AwaitingPrimaryRelease = false;
            else attack = attackHold = false;
        }
        if (!runtime.Aiming) return;
        bool cast = attack;
        bool cancel = block || secondaryAttack;
        // While aiming, every attack input is consumed even when aiming is impossible this frame.
        // In that case block still passes through.
        attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        if (!RavenStepPreview.CanAim(__instance)) return;
        // Cancel is checked before cast, so pressing block and attack together cancels.
        if (cancel) {
            block = blockHold = false;
            runtime.Cancel();
            return;
        }
        if (cast) runtime.AwaitingPrimaryRelease = true;
        if (cast && !runtime.Execute(out var reason) && reason != null) __instance.Message(MessageHud.MessageType.TopLeft, Tr.Get(reason));
    }
}
/// <summary>The caster owns the committed place; other observers replay only that meaning.</summary>
internal sealed class RavenStepNetwork : MonoBehaviour
{
    const string Rpc = "MT_Weapons_RavenStep_v1";
    static readonly AccessTools.FieldRef<Character, GameObject> Visual = AccessTools.FieldRefAccess<Character, GameObject>("m_visual");
    Player _player;
    ZNetView _view;
    Coroutine _reveal;
    RavenStepTrail _trail;
    long _owner;
    int _next, _seen, _phase;
    bool _registered;
    readonly List<Renderer> _renderers = new List<Renderer>(24);
    readonly List<bool> _prior = new List<bool>(24);
    /// <summary>
    /// Only the owner of the player's network object may send events.
    /// </summary>
    internal bool Ready => isActiveAndEnabled && _registered && _view != null && _view.IsValid() && _view.IsOwner();
    /// <summary>
    /// Registration is tried in Awake and again in Start, because the view may not be valid yet in
    /// Awake. The _registered flag prevents a second registration.
    /// </summary>
    void Awake() { _player = GetComponent<Player>(); _view = GetComponent<ZNetView>(); Register(); }
    void Start(){ Register(); RavenStepFx.Preload(); if (!GUIManager.IsHeadless()) _trail = RavenStepTrail.Create(_player); }
    void Register()
    {
        if (_registered || _view == null || !_view.IsValid()) return;
        _view.Register<ZPackage>(Rpc, Receive); _registered = true;
    }
    internal int Begin(Vector3 from)
    {
        if (!Ready) return 0;
        // Ids run from 1 to 1,000,000 and then wrap to 1. A return of 0 means not ready, and End
        // then only restores visuals.
        if (++_next > 1000000) _next = 1;
        Send(_next, 0, from, from);
        return _next;
    }
    /// <summary>An aborted travel reuses the opening edge for a coherent disappearance.</summary>
    internal void End(int id, Vector3 from, Vector3 to) { if (Ready && id > 0) Send(id, 1, from, to); else Restore(); }
    void Send(int id, int phase, Vector3 from, Vector3 to)
    {
        // Local ordering state is advanced before broadcasting. If the broadcast is delivered back
        // to this peer, Receive drops it as already seen.
        _owner = _view.GetZDO().GetOwner(); _seen = id; _phase = phase; Play(phase, from, to);
        var package = new ZPackage();
        package.Write(id); package.Write(phase); package.Write(from); package.Write(to);
        _view.InvokeRPC(ZNetView.Everybody, Rpc, package);
    }
    void Receive(long sender, ZPackage packet)
    {
        // A packet must be exactly two ints and two Vector3s, 4 + 4 + 12 + 12 = 32 bytes, and must
        // come from the object's current owner.
        if (_view == null || !_view.IsValid() || sender != _view.GetZDO().GetOwner() || packet == null || packet.Size() != 32) return;
        int id = packet.ReadInt(), phase = packet.ReadInt();
        Vector3 from = packet.ReadVector3(), to = packet.ReadVector3();
        if (id < 1 || id > 1000000 || phase < 0 || phase > 1 || !Finite(from) || !Finite(to)
            || !RavenStepRules.WithinEventRangeSquared((from - to).sqrMagnitude)
            || !NearTravel(transform.position, from, to)) return;
        // A new owner restarts ordering, so its first event is accepted whatever its id.
        if (_owner != sender) { _owner = sender; _seen = 0; _phase = -1; }
        // Older ids, and repeated or earlier phases of the current id, are dropped. The first
        // condition allows wraparound: after id 999,999 has been seen, an id of 3 is accepted.
        if (!(_seen > 999000 && id < 1000)
            && (id < _seen || id == _seen && phase <= _phase)) return;
        _seen = id; _phase = phase; Play(phase, from, to);
    }
    void Play(int phase, Vector3 from, Vector3 to)
    {
        if (_player == null || GUIManager.IsHeadless()) return;
        // Any earlier hide is undone first. An arrival therefore reveals the player at once, and a
        // new start never stacks hides.
        Restore();
        if (phase == 0) {
            _trail?.Capture(); RavenStepFx.Play(from);
            if (SwordPresentationConfig.SlashEffects) {
                var visual = Visual(_player);
                // Every renderer under the visual, inactive ones included, is hidden, and its
                // previous flag is kept at the same index in _prior. Reveal restores them after
                // 0.45 s if no arrival comes first.
                if (visual != null) { visual.GetComponentsInChildren(true, _renderers);
                    for (int i = 0; i < _renderers.Count; i++) { _prior.Add(_renderers[i].forceRenderingOff); _renderers[i].forceRenderingOff = true; }
                    _reveal = StartCoroutine(Reveal()); return; }
            }
        } else { RavenStepFx.Play(to); _trail?.Show(from, to, _seen); }
    }
    IEnumerator Reveal() { yield return new WaitForSeconds(0.45f); _reveal = null; Restore(); }
    void Restore()
    {
        if (_reveal != null) StopCoroutine(_reveal);
        _reveal = null;
        // Destroyed renderers are skipped; the rest get back the exact flag they had before
        // hiding.
        for (int i = 0; i < _renderers.Count; i++) if (_renderers[i] != null) _renderers[i].forceRenderingOff = _prior[i];
        _renderers.Clear(); _prior.Clear();
    }
    static bool Finite(Vector3 value) => RavenStepRules.Finite(value.x) && RavenStepRules.Finite(value.y) && RavenStepRules.Finite(value.z);
    static bool NearTravel(Vector3 observer, Vector3 from, Vector3 to)
        => Finite(observer) && RavenStepRules.NearSharedEvent((observer - from).sqrMagnitude, (observer - to).sqrMagnitude);
    void OnDisable() { var session = MTSwordPlugin.Current?.Session; if (session != null && session.Player == _player) session.RavenStep.Cancel(); Restore(); if (_trail != null) _trail.Clear(); }
    void OnDestroy() { Restore(); if (_trail != null) Destroy(_trail.gameObject); }
}
[HarmonyPatch(typeof(Player), "Awake")]
internal static class RavenStepNetworkRegistration
{
    static void Postfix(Player __instance)
    {
        if (__instance.GetComponent<RavenStepNetwork>() == null) __instance.gameObject.AddComponent<RavenStepNetwork>();
    }
}
[HarmonyPatch(typeof(Humanoid), "StartAttack")]
internal static class RavenStepAttackPatch
{
    static bool Prefix(Humanoid __instance)
    {
        if (__instance != Player.m_localPlayer) return true;
        var plugin = MTSwordPlugin.Current;
        if (plugin == null) return true;
        // Returning false from a Harmony prefix skips the original method, so no attack starts
        // while Raven Step is active.
        return !(plugin.Session?.RavenStep.Active ?? false);
    }
}
internal sealed class RavenStepOperation : IMovementOperation
{
    readonly RavenStepRuntime _owner;
    readonly Vector3 _destination, _look;
    readonly Quaternion _facing;
    readonly ItemDrop.ItemData _weapon;
    readonly Vector3 _origin;
    readonly Rigidbody _body;
    readonly RavenStepNetwork _network;
    bool _stopped, _moved, _begun;
    float _elapsed;
    int _event;
    internal RavenStepOperation(RavenStepRuntime owner, Vector3 destination, Quaternion facing, Vector3 look)
    {
        _owner = owner; _destination = destination; _facing = facing; _look = look;
        _weapon = owner.Player.GetCurrentWeapon(); _origin = owner.Player.transform.position;
        // The weapon, start position, rigidbody and network component are captured once, and every
        // later step checks against them.
        _body = SwordFields.Body(owner.Player); _network = owner.Player.GetComponent<RavenStepNetwork>();
    }
    public bool Step(float deltaTime)
    {
        // Any of these ends the operation without moving: a missing or kinematic body, a network
        // that is not ready, a CanCommit failure for the captured weapon, a bad time step, or
        // drift of more than 3 m from the start (9 is 3 squared).
        if (_stopped || _moved || _body == null || _body.isKinematic || _network == null || !_network.Ready || !_owner.CanCommit(_weapon)
            || !RavenStepRules.Finite(deltaTime) || deltaTime <= 0 || (_owner.Player.transform.position - _origin).sqrMagnitude > 9f) return false;
        // The destination and its range are checked again on every step, during the wait as well.
        if (!RavenStepTargeting.Destination(_owner.Player, _destination, _origin)) return false;
        if (!RavenStepRules.WithinRangeSquared((_destination - _origin).sqrMagnitude)) return false;
        // The start event is sent once, on the first step that passes every check.
        if (!_begun) { _begun = true; _event = _network.Begin(_origin); }
        _elapsed += deltaTime;
        // Returning true keeps the operation running until 0.16 s of step time has built up.
        if (_elapsed < 0.16f) return true;
        // Both the rigidbody and the transform are set, and velocity is cleared, so the player
        // lands exactly on the destination with no leftover motion. The tracked peak air height is
        // then reset to the arrival height.
        _body.position = _destination; _body.rotation = _facing; _body.linearVelocity = Vector3.zero;
        _owner.Player.transform.SetPositionAndRotation(_destination, _facing);
        _owner.Player.SetLookDir(_look, 0f); SwordFields.MaximumAirAltitude(_owner.Player) = _destination.y;
        // The end event carries the real route from origin to destination, and returning false
        // finishes the operation.
        _moved = true; _owner.Commit(); _network.End(_event, _origin, _destination); return false;
    }
    public void Stop(MovementStopReason reason)
    {
        if (_stopped) return;
        _stopped = true;
        // A step that began but never moved sends its end event with the current position as both
        // ends. Observers then close the start effects where the player still stands.
        if (_begun && !_moved && _network != null) _network.End(_event, _owner.Player.transform.position, _owner.Player.transform.position);
        _owner.Stopped(this, _moved);
    }
}
