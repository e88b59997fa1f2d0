/*
 * Drives one summoned familiar each frame and tells the caller when to stop. Tick adds the frame
 * time, returns false once the caster or the flight is gone or too far away, then chooses a point
 * for the flight to steer toward. On a fixed cadence a raven scouts and any other familiar heals.
 * A raven flies to its goal and then switches to returning, which it also writes into the flight's
 * ZDO. The PracticeOnce instance built in the constructor receives every heal, newly explored spot
 * and marked creature.
 */
using System;
using HarmonyLib;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.SupportParity;
using PRIRONOR.Magic.Execution.Spells;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Kernel;
using PRIRONOR.Magic.Presentation.Utility;
using PRIRONOR.Magic.Runtime;
using UnityEngine;
namespace PRIRONOR.Magic.Execution.Utility;

internal sealed class FamiliarBehavior
{
    /// <summary>
    /// Written as true into the flight's ZDO when the raven turns back, so anything reading that
    /// ZDO can see the state.
    /// </summary>
    internal const string ReturningKey = "MT_Magic_RavenReturning_v1";
    /// <summary>
    /// Both Minimap delegates are bound by reflection once, when the type initialises, and are then
    /// called directly with the map instance.
    /// </summary>
    private static readonly Action<Minimap, Vector3, float> Explore = AccessTools.MethodDelegate<Action<Minimap, Vector3, float>>(AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) }));
    private static readonly Func<Minimap, Vector3, bool> IsExplored = AccessTools.MethodDelegate<Func<Minimap, Vector3, bool>>(AccessTools.Method(typeof(Minimap), "IsExplored", new[] { typeof(Vector3) }));
    private readonly Player _caster;
    private readonly FamiliarFlight _flight;
    private readonly float _power, _duration;
    private readonly bool _raven;
    private readonly Vector3 _goal;
    /// <summary>
    /// _next is the elapsed time at which the next scout or heal fires. It starts at 1 s for a
    /// raven and 2 s otherwise, and moves forward by that same interval.
    /// </summary>
    private float _elapsed, _next;
    private bool _returning;
    private readonly SpellEffectRegistry.PracticeOnce _practice;
    internal FamiliarBehavior(Player caster, FamiliarFlight flight, MagicSpellDefinition spell, float power, bool raven, Vector3 goal, float duration)
    { _caster = caster; _flight = flight; _power = power; _raven = raven; _goal = goal; _duration = duration; _next = raven ? 1f : 2f; _practice = new SpellEffectRegistry.PracticeOnce(caster, spell); }

    /// <summary>
    /// Returning false tells the caller to end the behavior. The order matters: the validity checks
    /// run before any use of _flight or _caster.
    /// </summary>
    internal bool Tick(float dt)
    {
        _elapsed += dt;
        if (_caster == null || _caster.IsDead() || _caster.IsTeleporting() || _flight == null || !_flight.IsLiveOwner) return false;
        var casterPosition = _caster.transform.position;
        var distance = Vector3.Distance(_flight.transform.position, casterPosition);
        // Leash: at more than 100 m from the caster, or with the caster indoors, the familiar is
        // dropped.
        if (distance > 100f || _caster.InInterior()) return false;
        // The raven turns back when it is within 1 m of the goal (squared distance under 1), or
        // when FamiliarRules.CanReturn rejects the current distance for the time still left.
        // _returning is never cleared after that.
        if (_raven && !_returning && ((_flight.transform.position - _goal).sqrMagnitude < 1f || !FamiliarRules.CanReturn(distance, _duration - _elapsed))) { _returning = true; _flight.View.GetZDO().Set(ReturningKey, true); }
        var target = _raven && !_returning ? _goal : casterPosition + Vector3.up * 1.8f;
        // Raven height is clamped to 3–6 m above the ground under the target. A goal 10 m above
        // its floor is lowered to floor + 6, and one at floor level is raised to floor + 3.
        if (_raven) { var floor = MagicFx.GroundY(target); target.y = Mathf.Max(target.y, floor + 3f); target.y = Mathf.Min(target.y, floor + 6f); }
        if (!_flight.Navigate(target)) return false;
        if (_elapsed >= _next)
        {
            // The interval is added to _next, not to _elapsed, so missed beats are made up one per
            // tick. With _elapsed 3.5 and _next 1, the raven scouts on three successive ticks.
            _next += _raven ? 1f : 2f;
            if (_raven) Scout(); else if (distance <= 20f) Heal();
        }
        return true;
    }

    /// <summary>
    /// Heals only allies within 8 m of the familiar (64 = 8²) who are hurt, owned by the caster,
    /// and in clear sight. Each heal is min(6 × power, missing health): with power 1.5 and 4 health
    /// missing, 4 is sent.
    /// </summary>
    private void Heal()
    {
        var characters = MagicQuery.All;
        for (int i = 0; i < characters.Count; i++)
        {
            var character = characters[i];
            if (character == null || character == _flight.Body || character.IsDead()) continue;
            if ((character.transform.position - _flight.transform.position).sqrMagnitude > 64f) continue;
            if (!SupportSpellTargets.IsAlly(_caster, character)) continue;
            if (FamiliarRules.HealingUrgency(character.GetHealth(), character.GetMaxHealth()) <= 0f) continue;
            // Ownership means one of three things: the caster, a companion whose party leader has
            // the caster's player ID, or a tamed creature whose MonsterAI follows the caster.
            bool owned = character == _caster;
            if (!owned && MTFoundationPlugin.TryGetCompanionParty(out ICompanionPartyService party)) owned = party.TryGetLeaderId(character, out long leader) && leader == _caster.GetPlayerID();
            if (!owned) { var ai = character.GetComponent<MonsterAI>(); owned = character.IsTamed() && ai != null && ai.GetFollowTarget() == _caster.gameObject; }
            if (!owned || !FamiliarFlight.ClearSight(_flight.transform.position, character.GetCenterPoint())) continue;
            var sent = SupportTargetAuthority.Send(_caster, character, SupportOperation.Heal, SupportStatusKind.Shield, Mathf.Min(6f * _power, character.GetMaxHealth() - character.GetHealth()), 1.8f); _practice.Hit(sent); FamiliarView.Heal(_flight.Body, character);
        }
    }

    /// <summary>
    /// Scouting works only while the flight is 2–7 m above the ground. Practice is credited only
    /// when the minimap spot goes from unexplored to explored.
    /// </summary>
    private void Scout()
    {
        var position = _flight.transform.position; var floor = MagicFx.GroundY(position);
        if (position.y - floor < 2f || position.y - floor > 7f) return;
        if (Minimap.instance != null) { bool before = IsExplored(Minimap.instance, position); Explore(Minimap.instance, position, 8f); _practice.Hit(!before && IsExplored(Minimap.instance, position)); }
        int found = 0; var characters = MagicQuery.All;
        // Up to five non-player valid targets within 20 m and in clear sight are marked for 4 s,
        // each crediting practice once.
        for (int i = 0; i < characters.Count && found < 5; i++) { var character = characters[i]; if (character == null || character is Player || !MagicFx.IsValidTarget(_caster, character) || Vector3.Distance(position, character.transform.position) > 20f || !FamiliarFlight.ClearSight(position, character.GetCenterPoint())) continue; PerceptionPulseVisual.Mark(character, 4f); _practice.Hit(true); found++; }
    }
}
