/*
 * Applies a freeze to a creature through one of three RPC endpoints: normal, deep and prison. The
 * caster-side Send methods carry only the caster's ZDOID and send it to the target's view. Every
 * endpoint leads into Freeze, which acts only on the peer that owns the target. Freeze checks a
 * recovery deadline kept on the target's ZDO, verifies that the sender owns the named caster, and
 * checks hostility, distance and frost immunity. It then writes a new deadline and applies the
 * frozen effect. Shatter and Melt take a target and a HitData and consume that frozen state when
 * blunt or fire damage lands.
 */
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.SupportParity;
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Net
{
    // Receives one impact RPC from the caster. The target owner recomputes
    // geometry, caster identity and protections before the freeze is applied or refreshed.
    internal sealed class FrozenImpactAuthority:MonoBehaviour
    {
        /// <summary>
        /// ZDO key for the recovery deadline, stored as milliseconds in a long. Because it lives on
        /// the target's ZDO, it travels with the networked object rather than with this component.
        /// </summary>
        static readonly int RecoveryKey="PRIRONOR.Magic.FreezeRecovery.v1".GetStableHashCode();
        const string Endpoint="MT_Magic_FreezeImpact_v1";
        const string DeepEndpoint="MT_Magic_FreezeImpactDeep_v1";
        const string PrisonEndpoint="MT_Magic_FreezeImpactPrison_v1";
        enum Kind { Normal, Deep, Prison }
        Character _character;
        ZNetView _view;
        /// <summary>
        /// The components are read from the same GameObject. The endpoints are registered only when
        /// the view is valid, so an invalid view never receives freeze RPCs.
        /// </summary>
        void Awake()
        {
            _character=GetComponent<Character>();
            _view=GetComponent<ZNetView>();
            if(_view!=null&&_view.IsValid())
            {
                _view.Register<ZDOID>(Endpoint,Receive);
                _view.Register<ZDOID>(DeepEndpoint,ReceiveDeep);
                _view.Register<ZDOID>(PrisonEndpoint,ReceivePrison);
            }
        }
        /// <summary>
        /// Invalid or dead targets and targets without this component are dropped without error.
        /// InvokeRPC without a peer argument goes to the owner of the target's ZDO.
        /// </summary>
        internal static void Send(Player caster,Character target)
        {
            if(caster==null||target==null||target.IsDead())return;
            var a=target.GetComponent<FrozenImpactAuthority>();
            if(a?._view==null||!a._view.IsValid())return;
            a._view.InvokeRPC(Endpoint,caster.GetZDOID());
        }
        /// <summary>
        /// Takes any Character as caster, but Freeze accepts only a caster instance that has a
        /// Player component, so any other caster is rejected on arrival.
        /// </summary>
        internal static void SendDeep(Character caster,Character target)
        {
            if(caster==null||target==null||target.IsDead())return;
            var a=target.GetComponent<FrozenImpactAuthority>();
            if(a?._view==null||!a._view.IsValid())return;
            a._view.InvokeRPC(DeepEndpoint,caster.GetZDOID());
        }
        internal static void SendPrison(Player caster,Character target)
        {
            if(caster==null||target==null||target.IsDead())return;
            var a=target.GetComponent<FrozenImpactAuthority>();
            if(a?._view==null||!a._view.IsValid())return;
            a._view.InvokeRPC(PrisonEndpoint,caster.GetZDOID());
        }
        void Receive(long sender,ZDOID casterId)=>Freeze(sender,casterId,Kind.Normal);
        void ReceiveDeep(long sender,ZDOID casterId)=>Freeze(sender,casterId,Kind.Deep);
        void ReceivePrison(long sender,ZDOID casterId)=>Freeze(sender,casterId,Kind.Prison);
        /// <summary>
        /// Normal and deep use a 16 m radius, prison uses 40 m. At 20 m, 400 exceeds 256, so normal
        /// and deep are refused, while prison accepts it because 400 is within 1600.
        /// </summary>
        void Freeze(long sender,ZDOID casterId,Kind kind)
        {
            bool deep=kind==Kind.Deep;
            float radius=kind==Kind.Prison?40f:16f;
            // The stored deadline is converted from milliseconds back to seconds before Ready
            // compares it. An unset key reads as 0.
            if(_view==null||!_view.IsValid()||!_view.IsOwner()||_character==null||_character.IsDead()||
                !IceImpactRules.Ready(IceBodyState.Now,_view.GetZDO().GetLong(RecoveryKey,0L)/1000d)||
                IceStasisState.Holds(_character)||ZNetScene.instance==null)return;
            var instance=ZNetScene.instance.FindInstance(casterId);
            var caster=instance!=null?instance.GetComponent<Player>():null;
            var view=instance!=null?instance.GetComponent<ZNetView>():null;
            // The RPC sender must own the caster's ZDO, so a peer cannot name another player as
            // the caster. Frost-immune targets are skipped here, before any deadline is written.
            if(caster==null||caster.IsDead()||view==null||view.GetZDO()==null||view.GetZDO().GetOwner()!=sender||
                !SupportSpellTargets.IsEnemy(caster,_character)||(_character.transform.position-caster.transform.position).sqrMagnitude>radius*radius||
                _character.GetDamageModifiers().GetModifier(HitData.DamageType.Frost)==HitData.DamageModifier.Immune)return;
            bool resist=IceChillStatusEffect.Resistant(_character);
            // Deep uses the absolute-zero duration, prison its own duration, and normal the base
            // one. Each is scaled by boss, player and resistance flags.
            float seconds=deep
                ?IceImpactRules.AbsoluteZeroDuration(_character.IsBoss(),_character.IsPlayer(),resist)
                :kind==Kind.Prison
                    ?IceImpactRules.PrisonDuration(_character.IsBoss(),_character.IsPlayer(),resist)
                    :IceImpactRules.Duration(_character.IsBoss(),_character.IsPlayer(),resist);
            // The deadline is freeze length plus an 8 s recovery. With Now = 100 and seconds = 3,
            // it stores 111000.
            _view.GetZDO().Set(RecoveryKey,(long)((IceBodyState.Now+seconds+8d)*1000d));
            FrozenStatusEffect.Apply(_character,seconds);
        }

        /// <summary>
        /// Acts only on the owner, only for non-boss frozen targets hit by another attacker with
        /// positive blunt damage. Derived attacks and burning hits are excluded.
        /// </summary>
        internal static void Shatter(Character target,HitData hit)
        {
            if(target==null||hit==null||!target.IsOwner()||target.IsDead()||target.IsBoss()||hit.GetAttacker()==null||hit.GetAttacker()==target||
                BasicAttackClassification.IsDerived(hit)||!target.GetSEMan().HaveStatusEffect(FrozenStatusEffect.Hash)||hit.m_damage.m_blunt<=0f||hit.m_hitType==HitData.HitType.Burning)return;
            bool resistant=target.GetDamageModifiers().GetModifier(HitData.DamageType.Blunt)==HitData.DamageModifier.Immune;
            // Immunity to blunt is passed as the resistant flag into the shattered-damage rule.
            float total=MagicInteractionRules.ShatteredBlunt(hit.m_damage.m_blunt,true,false,resistant);
            // Unless the rule raises the blunt damage, the target stays frozen and the hit is
            // unchanged.
            if(total<=hit.m_damage.m_blunt)return;
            // The freeze is removed and the hit's blunt value is raised in place, so the caller's
            // damage pass uses the boosted number.
            target.GetSEMan().RemoveStatusEffect(FrozenStatusEffect.Hash,false);
            hit.m_damage.m_blunt=total;
            MagicFx.Visual("vfx_ice_destroyed",target.GetCenterPoint(),.7f);
        }

        /// <summary>
        /// Any positive fire damage clears every cold effect listed below. Each removal sets
        /// melted, so the melt visuals play once even when several effects are removed together.
        /// </summary>
        internal static void Melt(Character target,HitData hit)
        {
            if(target==null||hit==null||target.IsDead()||hit.m_damage.m_fire<=0f)return;
            var se=target.GetSEMan();
            if(se==null)return;
            bool melted=IceLanceStatusEffect.Active(se)!=null;
            if(melted)IceLanceStatusEffect.Remove(se);
            if(se.HaveStatusEffect(FrozenStatusEffect.Hash))
            {
                se.RemoveStatusEffect(FrozenStatusEffect.Hash,false);
                melted=true;
            }
            if(se.HaveStatusEffect(IcePrisonStatusEffect.Hash))
            {
                se.RemoveStatusEffect(IcePrisonStatusEffect.Hash,false);
                melted=true;
            }
            if(se.HaveStatusEffect(IceChillStatusEffect.Hash))
            {
                se.RemoveStatusEffect(IceChillStatusEffect.Hash,false);
                melted=true;
            }
            // The hashes are computed from the effect names on each call, not cached.
            int frost="Frost".GetStableHashCode();
            if(se.HaveStatusEffect(frost))
            {
                se.RemoveStatusEffect(frost,false);
                melted=true;
            }
            int freezing="Freezing".GetStableHashCode();
            if(se.HaveStatusEffect(freezing))
            {
                se.RemoveStatusEffect(freezing,false);
                melted=true;
            }
            if(melted)
            {
                var point=target.GetCenterPoint();
                MagicFx.Visual("vfx_ice_destroyed",point,.7f);
                MagicFx.Visual("vfx_water_hit",point,1f);
            }
        }
    }
}
