/*
 * Runs timed utility spells for the local player as entries in one static session list. Start
 * validates the request, scales upkeep by the focus factor, registers the session, sets the
 * status-effect flag, starts the cooldown record and attaches a lifetime component. Each frame
 * Tick steps the sessions, charging mana per step and calling the spell's tick callback. A session
 * stops when its time, its mana or its callback runs out. Stop clears the status flag, runs
 * cleanup and then always applies the cooldowns. The lifetime component cancels a player's
 * sessions when the player object is disabled or destroyed.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Magic.Casting;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Kernel;
using PRIRONOR.Magic.Resources;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Utility
{
    /// <summary>Local, cancellable finite utility leases. No delayed combat callbacks.</summary>
    internal sealed class UtilitySpellSession
    {
        private static readonly List<UtilitySpellSession> Sessions=new List<UtilitySpellSession>(8);
        private readonly Player _player;
        private readonly MagicSpellDefinition _spell;
        /// <summary>
        /// Receives the seconds advanced this step, and returning false ends the session.
        /// </summary>
        private readonly Func<float,bool> _tick;
        private readonly Action _cleanup;
        /// <summary>
        /// Optional check RequestStop consults before allowing a manual stop.
        /// </summary>
        private readonly Func<bool> _complete;
        private readonly float _duration;
        internal bool Active{get;private set;}
        internal float Elapsed{get;private set;}
        internal float Remaining=>Mathf.Max(0f,_duration-Elapsed);
        /// <summary>
        /// Mana per second after the focus factor.
        /// </summary>
        private readonly float _rate;
        internal string SpellId=>_spell.Id;
        private UtilitySpellSession(Player player,MagicSpellDefinition spell,float duration,float rate,Func<float,bool> tick,Action cleanup,Func<bool> complete)
        { _player=player;_spell=spell;_duration=duration;_rate=rate;_tick=tick;_cleanup=cleanup;_complete=complete;Active=true; }
        internal static UtilitySpellSession Start(Player player,MagicSpellDefinition spell,MagicCastContext context,float duration,float upkeep,Func<float,bool> tick,Action cleanup=null,Func<bool> complete=null)
        {
            // Rejects non-local players, a second session of the same spell, and durations that
            // are not positive or not finite under UtilitySpellRules.
            if(player==null||player!=Player.m_localPlayer||spell==null||tick==null||Has(player,spell.Id)||duration<=0f||!UtilitySpellRules.Finite(duration)) return null;
            // Uses the context factor when positive, otherwise the focused cost divided by the
            // base cost. Example: a cost of 15 over 20 gives 0.75, so upkeep 4 becomes 3 per
            // second.
            float focusFactor=context.ManaCostFactor>0f?context.ManaCostFactor:CastFocus.ManaCost(player,spell)/spell.ManaCost;
            var session=new UtilitySpellSession(player,spell,duration,upkeep*focusFactor,tick,cleanup,complete);Sessions.Add(session);
            FairyDurationStatusEffect.Set(player,spell.Id,true);
            UtilityCooldownStore.Start(player,spell.Id);
            UtilitySessionLifetime.Attach(player);return session;
        }
        internal static bool Has(Player player,string id)
        { for(int i=0;i<Sessions.Count;i++) if(Sessions[i].Active&&Sessions[i]._player==player&&(id==null||Sessions[i]._spell.Id==id)) return true;return false; }
        /// <summary>
        /// Returns true whenever a matching session exists, even if the completion check refuses to
        /// stop it.
        /// </summary>
        internal static bool TryStop(Player player,string id)
        { for(int i=Sessions.Count-1;i>=0;i--) if(Sessions[i]._player==player&&Sessions[i]._spell.Id==id) { Sessions[i].RequestStop();return true; }return false; }
        internal static void CancelAll(Player player=null)
        { for(int i=Sessions.Count-1;i>=0;i--) if(player==null||Sessions[i]._player==player) Sessions[i].Stop(); }
        internal static bool Snapshot(Player player,string id,out float remaining,out float rate)
        { remaining=rate=0f;for(int i=0;i<Sessions.Count;i++) if(Sessions[i]._player==player&&Sessions[i]._spell.Id==id) { remaining=Sessions[i].Remaining;rate=Sessions[i]._rate;return true; }return false; }
        /// <summary>
        /// An unbounded duration reports 1. Otherwise the value is the remaining fraction, so 7.5 s
        /// elapsed of 10 gives 0.25.
        /// </summary>
        internal static bool Progress(Player player,string id,out float progress)
        { progress=0f;for(int i=0;i<Sessions.Count;i++) if(Sessions[i]._player==player&&Sessions[i]._spell.Id==id) { progress=Sessions[i]._duration==float.MaxValue?1f:Sessions[i].Remaining/Sessions[i]._duration;return true; }return false; }
        /// <summary>
        /// Any session not owned by the ticked player is stopped as well. The bounds check covers
        /// Stop and cleanup removing more than one entry.
        /// </summary>
        internal static void Tick(Player player,float dt)
        { for(int i=Sessions.Count-1;i>=0;i--) { if(i>=Sessions.Count) continue;var session=Sessions[i]; if(session._player!=player||player==null||player.IsDead()||player.IsTeleporting()) { session.Stop();continue; }session.Step(dt); } }
        private void Step(float dt)
        {
            var mana=MTMagicPlugin.Current?.CastCtrl?.Mana;if(mana==null){Stop();return;}
            float step=UtilitySpellRules.ActiveStep(dt,Remaining,mana.CurrentMana,_rate);
            // Mana is charged as step times rate before time advances, and a failed charge ends
            // the session without progress.
            if(step<=0f||!mana.TryConsume(step*_rate)){Stop();return;}
            Elapsed+=step;
            try{if(!_tick(step))Stop();}catch(Exception exception){Debug.LogException(exception);Stop();}
            // A step shorter than dt means remaining time or mana limited it, so the session ends.
            if(Remaining<=0.0001f||step+0.00001f<dt||mana.CurrentMana<=0.0001f)Stop();
        }
        internal void RequestStop()
        { if(Active&&(_complete==null||_complete()))Stop(); }
        /// <summary>
        /// Clearing Active first makes repeated calls harmless, and the finally block applies the
        /// cooldowns even if cleanup throws.
        /// </summary>
        internal void Stop()
        { if(!Active)return;Active=false;Sessions.Remove(this);if(_player!=null)FairyDurationStatusEffect.Set(_player,_spell.Id,false);try{_cleanup?.Invoke();}finally{MTMagicPlugin.Current?.CastCtrl?.State.SetCooldown(_spell.Id,_spell.Cooldown);UtilityCooldownStore.Finish(_player,_spell.Id,_spell.Cooldown);} }
    }
    internal sealed class UtilitySessionLifetime : MonoBehaviour
    {
        private Player _player;
        /// <summary>
        /// Reuses an existing component and rebinds it to this player.
        /// </summary>
        internal static void Attach(Player player)
        { var lifetime=player.GetComponent<UtilitySessionLifetime>()??player.gameObject.AddComponent<UtilitySessionLifetime>();lifetime._player=player; }
        /// <summary>
        /// OnDisable and OnDestroy both cancel the player's sessions, and the second call finds
        /// nothing left to stop.
        /// </summary>
        private void OnDisable()=>UtilitySpellSession.CancelAll(_player);
        private void OnDestroy()=>UtilitySpellSession.CancelAll(_player);
    }
}
