/*
 * Moves characters hit by club abilities by taking over their rigidbody velocity for a short time.
 * A ClubEnemyMotion component is added to the target, stores one active Kind with its anchor and
 * timing, and gives a launch impulse when the motion begins. A Harmony postfix on
 * Character.CustomFixedUpdate then calls Drive on every physics tick until the duration runs out.
 * Trigger applies a motion on the local peer and forwards it over a routed RPC. OnReceiveRpc
 * checks the values it receives before applying them. Player targets are handed to
 * ClubPlayerGravity instead, and the static ActiveCount lets the tick patch skip all work while no
 * motion is running.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs
{
    /// <summary>
    /// Added to a character on first use by ApplyLocal and holds at most one motion at a time.
    /// Visuals spawn on every peer that begins a motion, but the body is only moved where this peer
    /// owns the character's ZNetView.
    /// </summary>
    internal sealed class ClubEnemyMotion : MonoBehaviour
    {
        /// <summary>
        /// Kind values are sent as an int in the RPC, so the numeric order is part of the wire
        /// format and must stay the same on every peer.
        /// </summary>
        internal enum Kind : byte
        {
            None,
            GravityWellPull,
            EarthSpikeLaunch,
            LandslideSweep,
            SeismicShockwave,
            OrbitRepel,
            FaultTrap,
            SeismicJolt,
            GravityPrisonCrush,
            GravityPulse,
            GravityLift,
            CancelGravityLift,
            GravityAttract,
            GravityRepel,
            CancelGravityPulse
        }

        /// <summary>
        /// Every peer must register this name with the same parameter types (ZDOID, int, Vector3,
        /// float) for routed calls to reach the handler.
        /// </summary>
        private const string RpcName = "MT_Sword_ClubEnemyMotion_v1";
        /// <summary>
        /// Stores the router that was last registered with, so registration happens once per
        /// ZRoutedRpc instance and again whenever a new instance appears.
        /// </summary>
        private static ZRoutedRpc _registeredRouter;
        /// <summary>
        /// Counts components whose kind is not None: Begin increments it on a None-to-active change
        /// and StopMotion decrements it, floored at zero.
        /// </summary>
        internal static int ActiveCount;
        /// <summary>
        /// Field references into Character's private members, so the motion can set the body,
        /// ground contact flag, movement velocity and push force directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody>
            BodyField = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, bool>
            GroundContactField = AccessTools.FieldRefAccess<Character, bool>("m_groundContact");
        private static readonly AccessTools.FieldRef<Character, Vector3>
            CurrentVelField = AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");
        private static readonly AccessTools.FieldRef<Character, Vector3>
            PushForceField = AccessTools.FieldRefAccess<Character, Vector3>("m_pushForce");

        private Character _character;
        private ZNetView _view;
        private Rigidbody _body;
        private Kind _kind;
        private Vector3 _anchor;
        private Vector3 _dir;
        private float _startedAt;
        private float _duration;
        /// <summary>
        /// Both visual throttle timers start at -10 so the first effect of each kind is never
        /// suppressed.
        /// </summary>
        private float _lastSpikeAt = -10f;
        private float _lastAuraAt = -10f;
        /// <summary>
        /// The body's useGravity value saved when a motion starts from None, and restored by
        /// StopMotion.
        /// </summary>
        private bool _gravityWas = true;
        /// <summary>
        /// Position at Begin; DriveGravityPulse blends from here toward the anchor.
        /// </summary>
        private Vector3 _gravityOrigin;
        /// <summary>
        /// UID of the peer that started the current attract or repel; a CancelGravityPulse is
        /// honoured only from this same sender.
        /// </summary>
        private long _gravitySender;

        private void Awake()
        {
            _character = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
            // Uses the character's own body field and falls back to any Rigidbody on an object
            // that has no Character.
            _body = _character != null ? BodyField(_character) : GetComponent<Rigidbody>();
        }

        internal static void RegisterRpc()
        {
            var router = ZRoutedRpc.instance;
            if (router == null || router == _registeredRouter) return;
            router.Register<ZDOID, int, Vector3, float>(RpcName, OnReceiveRpc);
            _registeredRouter = router;
        }

        internal static void Trigger(Character enemy,
            Kind kind, Vector3 anchor, float duration = 0.45f,
            Character source = null)
        {
            // Null targets, dead targets and Kind.None are ignored.
            if (enemy == null || enemy.IsDead() || kind == Kind.None) return;
            // Players are never moved by this component here; their motion goes through
            // ClubPlayerGravity.Send.
            if (enemy.IsPlayer())
            {
                if (enemy is Player player)
                    ClubPlayerGravity.Send(source, player, kind, anchor, duration);
                return;
            }
            // Registers on demand in case the Game.Start patch has not yet run for the current
            // router.
            RegisterRpc();
            // Applies right away on this peer, with the local UID as sender, or 0 when ZNet is
            // missing. Visuals appear without a network round trip, while the physics kick still
            // needs ownership.
            ApplyLocal(enemy, kind, anchor, duration,
                ZNet.instance != null ? ZNet.GetUID() : 0L);
            ZNetView target = enemy.GetComponent<ZNetView>();
            if (target == null || !target.IsValid()
                || ZRoutedRpc.instance == null) return;
            // Gravity lift is broadcast to every peer so remote clients
            // show the same scene too.
            if (kind == Kind.GravityLift || kind == Kind.CancelGravityLift)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName,
                    target.GetZDO().m_uid, (int)kind, anchor, duration);
            else if (!target.IsOwner())
                ZRoutedRpc.instance.InvokeRoutedRPC(target.GetZDO().GetOwner(), RpcName,
                    target.GetZDO().m_uid, (int)kind, anchor, duration);
        }

        /// <summary>
        /// Finds hostile characters in a flat circle widened by each target's radius (clamped 0.35
        /// to 2.6) and within 3.2 m vertically. Example: radius 4 and a target radius of 1 give a
        /// range of 5, so a target 4.9 m away counts.
        /// </summary>
        internal static void TriggerInRadius(Player caster, Vector3 center,
            float radius, Kind kind, float duration)
        {
            if (caster == null) return;
            List<Character> characters = SwordQuery.All;
            for (int i = 0; i < characters.Count; i++)
            {
                Character enemy = characters[i];
                if (!ClubHostility.Hostile(caster, enemy)) continue;
                Vector3 delta = enemy.transform.position - center;
                Vector3 flat = new Vector3(delta.x, 0f, delta.z);
                float range = radius + Mathf.Clamp(enemy.GetRadius(), 0.35f, 2.6f);
                if (flat.sqrMagnitude > range * range || Mathf.Abs(delta.y) > 3.2f)
                    continue;
                Trigger(enemy, kind, center, duration, caster);
            }
        }

        /// <summary>
        /// Damage is 35% of the weapon's blunt damage plus half the bonus, or 12 with no weapon,
        /// and never less than 4 per hit. Example: blunt 60 and bonus 20 give 21 + 10 = 31.
        /// </summary>
        internal static void TriggerSeismicFrenzyAoE(Character attacker,
            Vector3 hitPoint, float radius, float bonusDamage = 0f)
        {
            if (!(attacker is Player caster) || caster.IsDead()) return;
            ItemDrop.ItemData weapon = caster.GetCurrentWeapon();
            float damage = weapon != null
                ? weapon.GetDamage().m_blunt * 0.35f + bonusDamage * 0.5f
                : 12f;
            List<Character> characters = SwordQuery.All;
            for (int i = 0; i < characters.Count; i++)
            {
                Character enemy = characters[i];
                if (!ClubHostility.Hostile(caster, enemy)) continue;
                Vector3 delta = enemy.transform.position - hitPoint;
                Vector3 flat = new Vector3(delta.x, 0f, delta.z);
                float range = radius + Mathf.Clamp(enemy.GetRadius(), 0.35f, 2.6f);
                if (flat.sqrMagnitude > range * range || Mathf.Abs(delta.y) > 2.8f)
                    continue;
                // A target within 0.1 m of the hit point gets the caster's facing as its push
                // direction.
                Vector3 outward = flat.sqrMagnitude > 0.010f
                    ? flat.normalized
                    : caster.transform.forward;
                // Only targets more than about 0.59 m (the square root of 0.35) from the hit point
                // take damage; closer ones are still staggered and jolted.
                if (flat.sqrMagnitude > 0.35f)
                {
                    HitData hit = new HitData();
                    hit.m_damage.m_blunt = Mathf.Max(4f, damage);
                    hit.m_point = enemy.GetCenterPoint();
                    hit.m_dir = outward;
                    hit.m_skill = Skills.SkillType.Clubs;
                    hit.m_pushForce = 14f;
                    // Players get no stagger from the hit, and the direct Stagger call below also
                    // skips them.
                    hit.m_staggerMultiplier = enemy.IsPlayer() ? 0f : 2.2f;
                    hit.m_statusEffectHash = ClubDazedEffect.Hash;
                    hit.SetAttacker(caster);
                    enemy.Damage(hit);
                }
                if (!enemy.IsPlayer()) enemy.Stagger(outward);
                // Every hostile in range gets a 0.26 s jolt anchored at the hit point, so it is
                // pushed outward from the impact.
                Trigger(enemy, Kind.SeismicJolt, hitPoint, 0.26f, caster);
            }
        }

        /// <summary>
        /// The prison is a standalone object whose ClubGravityPrisonField manages its own lifetime;
        /// durations of 0.10 s or less spawn nothing.
        /// </summary>
        internal static void SpawnGravityPrisonField(Player caster,
            Vector3 center, float radius, float duration)
        {
            if (caster == null || duration <= 0.10f) return;
            GameObject go = new GameObject("MT_ClubGravityPrisonZone");
            go.transform.position = center;
            ClubGravityPrisonField field =
                go.AddComponent<ClubGravityPrisonField>();
            field.Initialize(caster, center, radius, duration);
        }

        private static void OnReceiveRpc(long sender, ZDOID targetId,
            int kindInt, Vector3 anchor, float duration)
        {
            // Rejects kind values outside 1 to 13 and any non-finite anchor or duration before
            // they are cast or used.
            if (ZNetScene.instance == null || kindInt <= 0 || kindInt > 13) return;
            if (!FiniteGravity(anchor.x) || !FiniteGravity(anchor.y)
                || !FiniteGravity(anchor.z) || !FiniteGravity(duration)) return;
            if (kindInt == (int)Kind.GravityLift || kindInt == (int)Kind.CancelGravityLift)
            {
                // A lift broadcast also reaches the peer that sent it, which has already applied
                // the lift in Trigger.
                if (ZNet.instance != null && sender == ZNet.GetUID()) return;
            }
            GameObject go = ZNetScene.instance.FindInstance(targetId);
            Character enemy = go != null ? go.GetComponent<Character>() : null;
            // Kinds from GravityAttract upward must pass ValidGravitySender before they are
            // applied.
            if (kindInt >= (int)Kind.GravityAttract
                && !ValidGravitySender(sender, enemy, anchor, (Kind)(byte)kindInt)) return;
            // Clamps the remote duration to 0.10 to 5 s for lift and to 0.10 to 2.5 s otherwise;
            // players are skipped on this path.
            if (enemy != null && !enemy.IsDead() && !enemy.IsPlayer())
                ApplyLocal(enemy, (Kind)(byte)kindInt, anchor,
                    Mathf.Clamp(duration, 0.10f,
                        kindInt == (int)Kind.GravityLift ? 5f : 2.5f), sender);
        }

        /// <summary>
        /// The two cancel kinds return early and never add a component. Every other kind adds one
        /// if needed and calls Begin with the duration clamped to 0.12 to 5 s for lift, or 0.12 to
        /// 2.5 s otherwise.
        /// </summary>
        private static void ApplyLocal(Character enemy, Kind kind,
            Vector3 anchor, float duration, long sender)
        {
            ClubEnemyMotion motion =
                enemy.GetComponent<ClubEnemyMotion>();
            if (kind == Kind.CancelGravityPulse)
            {
                // Stops only an attract or repel that was started by this same sender.
                if (motion != null && motion._gravitySender == sender
                    && (motion._kind == Kind.GravityAttract
                    || motion._kind == Kind.GravityRepel))
                    motion.StopMotion();
                return;
            }
            if (kind == Kind.CancelGravityLift)
            {
                // Ends the bubble visual even when no lift motion is running.
                ClubBubbleVisual.StopCapture(enemy);
                if (motion != null && motion._kind == Kind.GravityLift)
                    motion.StopMotion();
                return;
            }
            if (motion == null)
                motion = enemy.gameObject.AddComponent<ClubEnemyMotion>();
            motion.Begin(kind, anchor, Mathf.Clamp(duration, 0.12f,
                kind == Kind.GravityLift ? 5f : 2.5f));
            if (kind == Kind.GravityAttract || kind == Kind.GravityRepel)
                motion._gravitySender = sender;
        }

        /// <summary>
        /// Begins or replaces a motion: it records the state and spawns visuals on any peer, then
        /// gives the initial velocity kick only on the owner.
        /// </summary>
        private void Begin(Kind kind, Vector3 anchor, float duration)
        {
            if (_character == null) _character = GetComponent<Character>();
            if (_body == null && _character != null)
                _body = BodyField(_character);
            // Bosses are never moved, and their state is left unchanged.
            if (_character == null || _character.IsBoss()) return;
            // While a lift, attract or repel is running, only another of those three can replace
            // it; a spike, sweep or jolt is ignored.
            if ((_kind == Kind.GravityLift || _kind == Kind.GravityAttract
                || _kind == Kind.GravityRepel)
                && kind != Kind.GravityLift && kind != Kind.GravityAttract
                && kind != Kind.GravityRepel) return;
            // Replacing a lift with attract or repel ends the bubble.
            if (_kind == Kind.GravityLift && kind != Kind.GravityLift)
                ClubBubbleVisual.StopCapture(_character);
            // Counts and saves gravity only on a None-to-active change, so replacing a motion
            // neither counts it twice nor overwrites the pre-motion gravity flag.
            if (_kind == Kind.None)
            {
                ActiveCount++;
                if (_body != null) _gravityWas = _body.useGravity;
            }
            _kind = kind;
            _anchor = anchor;
            // _dir points horizontally away from the anchor. Within about 0.03 m of it, the
            // direction falls back to behind the character.
            Vector3 fromCenter = transform.position - anchor;
            fromCenter.y = 0f;
            _dir = fromCenter.sqrMagnitude > .001f
                ? fromCenter.normalized : -transform.forward;
            _startedAt = Time.time;
            _duration = duration;
            _gravityOrigin = transform.position;
            SpawnTargetVisual(kind);
            // Below here the code writes to the body, so it needs a valid owned view and a
            // rigidbody.
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || _body == null)
                return;
            if (kind == Kind.EarthSpikeLaunch)
            {
                GroundContactField(_character) = false;
                _body.useGravity = false;
                _body.position += Vector3.up * .28f;
                // Gravity is off and the body is nudged up 0.28 m, so the launch of 2.4 outward
                // and 13.8 up is not cancelled by ground contact.
                Vector3 launch = _dir * 2.4f + Vector3.up * 13.8f;
                _body.linearVelocity = launch;
                CurrentVelField(_character) = launch;
                PushForceField(_character) = Vector3.zero;
            }
            else if (kind == Kind.GravityWellPull
                || kind == Kind.FaultTrap)
            {
                GroundContactField(_character) = false;
                // Pulls inward at 10.5 with a small hop of 2.6, and a push force of 18 toward the
                // anchor.
                Vector3 pull = -_dir * 10.5f + Vector3.up * 2.6f;
                _body.linearVelocity = pull;
                CurrentVelField(_character) = pull;
                PushForceField(_character) = -_dir * 18f;
                if (kind == Kind.FaultTrap && !_character.IsPlayer())
                    _character.Stagger(-_dir);
            }
            else if (kind == Kind.LandslideSweep
                || kind == Kind.SeismicShockwave || kind == Kind.SeismicJolt)
            {
                GroundContactField(_character) = false;
                // A jolt is shorter and higher (rush 4.5, lift 5.8) than a sweep or shockwave
                // (rush 10.5, lift 4.6).
                float lift = kind == Kind.SeismicJolt ? 5.8f : 4.6f;
                float rush = kind == Kind.SeismicJolt ? 4.5f : 10.5f;
                _body.position += Vector3.up * .16f;
                Vector3 displaced = _dir * rush + Vector3.up * lift;
                _body.linearVelocity = displaced;
                CurrentVelField(_character) = displaced;
                if (!_character.IsPlayer())
                    _character.Stagger(_dir);
            }
        }

        /// <summary>
        /// Called on each physics tick by the CustomFixedUpdate postfix. It ends the motion if the
        /// character is gone or dead, if the view is not owned here or if the duration has passed,
        /// so on non-owner peers the state ends at the first tick.
        /// </summary>
        internal void Drive(float dt)
        {
            if (_kind == Kind.None) return;
            if (_character == null || _character.IsDead() || _body == null
                || _view == null || !_view.IsValid() || !_view.IsOwner())
            {
                StopMotion();
                return;
            }
            float elapsed = Time.time - _startedAt;
            if (elapsed >= _duration) { StopMotion(); return; }
            // Progress runs from 0 to 1 over the duration and drives every per-kind curve below.
            float progress = Mathf.Clamp01(elapsed / _duration);
            switch (_kind)
            {
                case Kind.GravityAttract:
                case Kind.GravityRepel:
                    DriveGravityPulse(elapsed, dt);
                    break;
                case Kind.GravityLift:
                    DriveGravityLift();
                    break;
                case Kind.EarthSpikeLaunch:
                    // For the first 55% the upward speed falls from 13.8 to 3.5, reaching 8.65 at
                    // progress 0.275. After that, gravity returns and the fall speed is forced to
                    // at least 7.25 at progress 0.775, and at least 14.5 at the end.
                    if (progress < .55f)
                    {
                        GroundContactField(_character) = false;
                        _body.useGravity = false;
                        Vector3 v = _dir * 2.2f + Vector3.up *
                            Mathf.Lerp(13.8f, 3.5f, progress / .55f);
                        _body.linearVelocity = v;
                        CurrentVelField(_character) = v;
                        PushForceField(_character) = Vector3.zero;
                    }
                    else
                    {
                        _body.useGravity = true;
                        Vector3 v = _body.linearVelocity;
                        v.y = Mathf.Min(v.y, -14.5f * ((progress - .55f) / .45f));
                        _body.linearVelocity = v;
                    }
                    break;
                case Kind.GravityWellPull:
                    {
                        Vector3 toCenter = _anchor - _body.position;
                        Vector3 flat = new Vector3(toCenter.x, 0f, toCenter.z);
                        float distance = flat.magnitude;
                        // Inside 0.15 m of the anchor there is no horizontal pull.
                        Vector3 inward = distance > .15f
                            ? flat / distance : Vector3.zero;
                        if (progress < .65f)
                        {
                            GroundContactField(_character) = false;
                            // Inward speed is 4.2 times the distance, clamped to 2.5 to 12.5, so 2
                            // m away gives 8.4. The vertical speed goes from +2.4 to -4 over the
                            // first 65%, and after that the body slams down at 18.
                            Vector3 v = inward * Mathf.Clamp(distance * 4.2f, 2.5f, 12.5f)
                                + Vector3.up * Mathf.Lerp(2.4f, -4f, progress / .65f);
                            _body.linearVelocity = v;
                            CurrentVelField(_character) = v;
                            PushForceField(_character) = Vector3.zero;
                        }
                        else
                        {
                            Vector3 v = inward * 1.5f + Vector3.down * 18f;
                            _body.linearVelocity = v;
                            CurrentVelField(_character) = new Vector3(v.x, 0f, v.z);
                        }
                    }
                    break;
                case Kind.LandslideSweep:
                case Kind.SeismicShockwave:
                    {
                        // Forward speed decays quadratically; at progress 0.5 the sweep moves at
                        // 75% of 10.5, which is 7.875. The lift blends from 4.6 to 0.5 over the
                        // first 40%, then loses 12 m/s every second from its current vertical
                        // speed.
                        float forward = (_kind == Kind.LandslideSweep ? 10.5f : 11.2f) * (1f - progress * progress);
                        float lift = progress < .40f
                            ? Mathf.Lerp(4.6f, .5f, progress / .40f)
                            : _body.linearVelocity.y - 12f * dt;
                        if (progress < .40f) GroundContactField(_character) = false;
                        Vector3 v = _dir * forward + Vector3.up * lift;
                        _body.linearVelocity = v;
                        CurrentVelField(_character) = new Vector3(v.x, 0f, v.z);
                        break;
                    }
                case Kind.OrbitRepel:
                    {
                        // The outward speed of 7.5 fades linearly to zero under a constant 12
                        // downward; the character's own velocity gets 30% of the horizontal part.
                        Vector3 v = _dir * (7.5f * (1f - progress))
                            + Vector3.down * 12f;
                        _body.linearVelocity = v;
                        CurrentVelField(_character)
                            = new Vector3(v.x * .3f, 0f, v.z * .3f);
                        break;
                    }
                case Kind.FaultTrap:
                    {
                        Vector3 toAnchor = _anchor - _body.position;
                        Vector3 flat = new Vector3(toAnchor.x, 0f, toAnchor.z);
                        float distance = flat.magnitude;
                        // Pulls toward the anchor at 3.8 times the distance, clamped to 1.5 to 9.5
                        // and zero inside 0.35 m, while forcing the body down at 15.
                        Vector3 pull = distance > .35f
                            ? flat / distance * Mathf.Clamp(distance * 3.8f, 1.5f, 9.5f)
                            : Vector3.zero;
                        _body.linearVelocity = pull + Vector3.down * 15f;
                        CurrentVelField(_character) = Vector3.zero;
                        PushForceField(_character) = Vector3.zero;
                        break;
                    }
                case Kind.SeismicJolt:
                    {
                        // The jolt acts only in the first 45%; after that the body moves freely
                        // until the duration ends.
                        if (progress < .45f)
                        {
                            GroundContactField(_character) = false;
                            Vector3 v = _dir * 3.8f + Vector3.up * Mathf.Lerp(5.8f, 1f,
                                progress / .45f);
                            _body.linearVelocity = v;
                            CurrentVelField(_character) = new Vector3(v.x, 0f, v.z);
                        }
                        break;
                    }
                case Kind.GravityPrisonCrush:
                    {
                        Vector3 v = _body.linearVelocity;
                        // Each tick keeps 22% of the horizontal speed and forces a fall of at
                        // least 18.
                        v.x *= .22f; v.z *= .22f;
                        v.y = Mathf.Min(v.y, -18f);
                        _body.linearVelocity = v;
                        CurrentVelField(_character) = new Vector3(v.x, 0f, v.z);
                        break;
                    }
                // ApplyLocal handles this kind before Begin, so nothing is driven for it.
                case Kind.CancelGravityLift:
                    break;
            }
        }

        /// <summary>
        /// For attract and repel the owner clears the horizontal and upward speed, so the target
        /// drops where it is. Every kind then resets to None, lowers the count and restores
        /// gravity.
        /// </summary>
        private void StopMotion()
        {
            if (_kind == Kind.None) return;
            if (_kind == Kind.GravityAttract || _kind == Kind.GravityRepel)
            {
                if (_body != null && _view != null && _view.IsOwner())
                {
                    Vector3 v = _body.linearVelocity;
                    v.x = v.z = 0f; v.y = Mathf.Min(0f, v.y);
                    _body.linearVelocity = v;
                    CurrentVelField(_character) = v;
                }
            }
            _kind = Kind.None;
            ActiveCount = Mathf.Max(0, ActiveCount - 1);
            if (_body != null) _body.useGravity = _gravityWas;
        }

        /// <summary>
        /// Disabling or destroying the component ends the motion, which keeps ActiveCount balanced.
        /// </summary>
        private void OnDisable() { StopMotion(); }

        private void SpawnTargetVisual(Kind kind)
        {
            // Visuals are skipped on headless servers, when slash effects are off, or when there
            // is no character.
            if (GUIManager.IsHeadless()
                || !SwordPresentationConfig.SlashEffects
                || _character == null) return;
            float now = Time.time;
            float size = Mathf.Clamp(_character.GetRadius(), .45f, 1.8f);
            Vector3 origin = _character.transform.position;
            // The lift bubble is throttled to once every 1.8 s; spike and fault trap share
            // _lastSpikeAt with gaps of 0.18 and 0.25 s.
            if (kind == Kind.GravityLift && now - _lastAuraAt > 1.8f)
            {
                _lastAuraAt = now;
                ClubBubbleVisual.Capture(_character, _duration);
            }
            else if (kind == Kind.EarthSpikeLaunch && now - _lastSpikeAt > .18f)
            {
                _lastSpikeAt = now;
                SwordEarthSpikeVisual.Create(origin,
                    Mathf.Clamp(size * .45f, .34f, .52f),
                    Mathf.Clamp(1.55f + size * .35f, 1.6f, 2.25f),
                    1.45f, 11f, true, false);
                ClubRockPool.SpawnPulsePebbles(origin, size * 1.1f, 5);
            }
            else if (kind == Kind.FaultTrap && now - _lastSpikeAt > .25f)
            {
                _lastSpikeAt = now;
                ClubRockPool.SpawnChasmRimRocks(origin,
                    _character.transform.forward, size * 1.8f, 1.25f);
            }
            else if (kind == Kind.GravityWellPull
                || kind == Kind.OrbitRepel || kind == Kind.GravityPrisonCrush)
            {
                // Well, orbit and crush auras share _lastAuraAt, so a re-trigger within 0.45 s
                // adds no second lens.
                if (now - _lastAuraAt > .45f)
                {
                    _lastAuraAt = now;
                    AttachGravityCrushAura(_character,
                        kind == Kind.GravityWellPull ? 1.8f : 1.15f, size);
                }
            }
        }

        private static void AttachGravityCrushAura(Character target,
            float duration, float radius)
        {
            // The lens is parented to the target so it follows the body.
            Vector3 carry = target.transform.position + Vector3.up *
                Mathf.Clamp(target.GetHeight() * .5f, .6f, 1.4f);
            ClubGravitySphereFx.SpawnGravityLens(carry,
                Mathf.Clamp(radius * 1.1f, .7f, 1.6f), duration, true,
                target.transform);
        }

        private static bool FiniteGravity(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// The sender must own the view of a living gravity caster, other than the target, that is
        /// hostile to the target. Both the target and the requested destination must lie within 55
        /// m of that caster (3025 is 55 squared). Tamed or player targets always fail.
        /// </summary>
        private static bool ValidGravitySender(long sender, Character enemy,
            Vector3 destination, Kind kind)
        {
            if (enemy == null || enemy.IsTamed() || enemy.IsPlayer()) return false;
            if (kind == Kind.CancelGravityPulse)
            {
                ClubEnemyMotion active =
                    enemy.GetComponent<ClubEnemyMotion>();
                // A cancel passes only when the target's active motion records this same sender.
                return active != null && active._gravitySender == sender;
            }
            List<Character> characters = SwordQuery.All;
            for (int i = 0; i < characters.Count; i++)
            {
                Character caster = characters[i];
                if (caster == null || caster == enemy || caster.IsDead()
                    || !IsGravityCaster(caster)) continue;
                ZNetView casterView = caster.GetComponent<ZNetView>();
                if (casterView == null || !casterView.IsValid()
                    || casterView.GetZDO().GetOwner() != sender
                    || !BaseAI.IsEnemy(caster, enemy)) continue;
                Vector3 currentDelta = enemy.transform.position
                    - caster.transform.position;
                Vector3 destinationDelta = destination - caster.transform.position;
                if (currentDelta.sqrMagnitude <= 3025f
                    && destinationDelta.sqrMagnitude <= 3025f) return true;
            }
            return false;
        }

        /// <summary>
        /// NPCs with an NpcGravityBlade component count whatever their weapon. Everyone else needs
        /// a current weapon whose skill is Clubs, and no weapon gives false.
        /// </summary>
        internal static bool IsGravityCaster(Character caster)
        {
            Humanoid humanoid = caster as Humanoid;
            if (humanoid == null) return false;
            if (!caster.IsPlayer() && caster.GetComponent<NpcGravityBlade>()
                != null) return true;
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            return weapon?.m_shared?.m_skillType == Skills.SkillType.Clubs;
        }

        private void DriveGravityPulse(float elapsed, float dt)
        {
            // Holds for the first 0.25 s, then blends horizontally from origin to anchor over the
            // rest of the duration (at least 0.08 s). Example: duration 1.25 and elapsed 0.75 give
            // progress 0.5, the midpoint.
            float progress = Mathf.Clamp01((elapsed - .25f) / Mathf.Max(.08f,
                _duration - .25f));
            Vector3 targetPosition = Vector3.Lerp(_gravityOrigin, _anchor, progress);
            // The height ignores the anchor: it rises at 5 m/s and stops at 1.2 m above the
            // origin.
            targetPosition.y = _gravityOrigin.y
                + Mathf.Min(1.2f, elapsed * 5f);
            // Picks the velocity that reaches the target point in one tick, capped at 38.
            Vector3 velocity = Vector3.ClampMagnitude(
                (targetPosition - _body.position) / Mathf.Max(.01f, dt), 38f);
            GroundContactField(_character) = false;
            _body.useGravity = false;
            _body.linearVelocity = velocity;
            CurrentVelField(_character) = velocity;
            PushForceField(_character) = Vector3.zero;
        }

        private void DriveGravityLift()
        {
            GroundContactField(_character) = false;
            _body.useGravity = false;
            Vector3 toCarry = _anchor - _body.position;
            toCarry.y += 2.6f;
            // Steers toward a point 2.6 m above the anchor at 5 times the offset, capped at 9; a 1
            // m offset gives 5 m/s.
            Vector3 velocity = Vector3.ClampMagnitude(toCarry * 5f, 9f);
            _body.linearVelocity = velocity;
            CurrentVelField(_character) = velocity;
            PushForceField(_character) = Vector3.zero;
        }

        internal static void BeginOnLocalPlayer(Player player, Kind kind,
            Vector3 anchor, float duration)
        {
            // Runs the local path with sender 0.
            ApplyLocal(player, kind, anchor, duration, 0L);
        }

        internal static bool IsMoving(Character character)
        {
            ClubEnemyMotion motion = character != null
                ? character.GetComponent<ClubEnemyMotion>() : null;
            return motion != null && motion._kind != Kind.None;
        }

        internal static void StopOn(Character character)
        {
            ClubEnemyMotion motion = character != null
                ? character.GetComponent<ClubEnemyMotion>() : null;
            if (motion != null) motion.StopMotion();
        }
    }

    [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
    internal static class ClubEnemyMotionDrivePatch
    {
        /// <summary>
        /// The ActiveCount check skips the component lookup on every character while no motion is
        /// running.
        /// </summary>
        private static void Postfix(Character __instance, float dt)
        {
            if (ClubEnemyMotion.ActiveCount == 0 || __instance == null) return;
            ClubEnemyMotion motion =
                __instance.GetComponent<ClubEnemyMotion>();
            if (motion != null) motion.Drive(dt);
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class ClubEnemyMotionRpcPatch
    {
        /// <summary>
        /// Registers both this file's RPC and the player gravity RPC when a game starts.
        /// </summary>
        private static void Postfix()
        {
            ClubEnemyMotion.RegisterRpc();
            ClubPlayerGravity.RegisterRpc();
        }
    }
}
