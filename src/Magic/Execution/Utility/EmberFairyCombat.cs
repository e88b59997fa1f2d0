/*
 * Runs an automatic fire attack for the local player while an "antorcha_viva" utility session is
 * active. Observe records the latest hostile character the player engaged and when, and Tick uses
 * that record to call EmberFairyRpc.Ignite on the target at the player's fire rank. Ignite fires
 * only when the target is still hostile, within 4 m, seen within the last 3 seconds and past the
 * 6-second cooldown. Clear forgets the target, and disabling the component calls it.
 */
using UnityEngine;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Net;
using PRIRONOR.Magic.Progression;
using PRIRONOR.Magic.Runtime;

namespace PRIRONOR.Magic.Execution.Utility
{
    internal sealed class EmberFairyCombat:MonoBehaviour
    {
        internal static readonly int Burning=StringExtensionMethods.GetStableHashCode("Burning");
        private static readonly int Walls=LayerMask.GetMask(
            "Default","static_solid","piece","terrain","vehicle");
        private Player _player;
        private Character _target;
        /// <summary>
        /// _combatAt starts at -100 so the 3-second recency window has already lapsed until Observe
        /// runs. _availableAt is the earliest time the next ignite may fire.
        /// </summary>
        private float _combatAt=-100f,_availableAt;

        private void Awake()=>_player=GetComponent<Player>();

        internal static EmberFairyCombat Attach(Player player) =>
            player.GetComponent<EmberFairyCombat>()??player.gameObject.AddComponent<EmberFairyCombat>();

        internal void Observe(Character target)
        {
            // Only the local player records targets, and only while the antorcha_viva session is
            // active.
            if(_player!=Player.m_localPlayer||
               !UtilitySpellSession.Has(_player,"antorcha_viva")||!Hostile(_player,target)) return;
            _target=target;
            _combatAt=Time.time;
        }

        internal bool Tick(float dt)
        {
            // This is the only path that returns false. Every other path returns true, including
            // ticks that do nothing.
            if(_player==null||_player.IsDead()||_player.IsTeleporting()) return false;
            bool hostile=Hostile(_player,_target);
            float range=hostile?Vector3.Distance(_player.GetCenterPoint(),_target.GetCenterPoint()):
                float.MaxValue;
            // Example: a target observed at t=10 and ticked at t=13.5 gives 3.5 > 3, so nothing
            // fires. Hostile is false for a null target, and range is then float.MaxValue, so a
            // cleared target is also skipped.
            if(!hostile||range>4f||Time.time<_availableAt||Time.time-_combatAt>3f) return true;
            bool sight=!Physics.Linecast(_player.GetCenterPoint(),_target.GetCenterPoint(),
                Walls,QueryTriggerInteraction.Ignore);
            if(!EmberFairyRules.MayHelp(UtilitySpellSession.Has(_player,"antorcha_viva"),
                _player.IsSneaking(),hostile,sight,_target.GetSEMan().HaveStatusEffect(Burning),
                range,Time.time,_combatAt,_availableAt)) return true;
            // The cooldown is set before the ignite call, so the next ignite comes no sooner than
            // 6 seconds later.
            _availableAt=Time.time+6f;
            EmberFairyRpc.Ignite(_player,_target,
                MagicProgressionRuntime.GetRank(_player,MagicSchool.Fire));
            return true;
        }

        /// <summary>
        /// Null, the player itself, other players, tamed creatures and dead characters are never
        /// hostile, whatever BaseAI.IsEnemy would say.
        /// </summary>
        internal static bool Hostile(Player player,Character target) =>
            target!=null&&target!=player&&!target.IsPlayer()&&!target.IsTamed()&&!target.IsDead()&&
            BaseAI.IsEnemy(player,target);

        internal void Clear()
        {
            _target=null;
            _combatAt=-100f;
        }
        private void OnDisable()=>Clear();
    }
}
