/*
 * Runs the spear guard art for the local player. TryExecute applies the guard status effect and
 * commits stamina, cooldown and training. It then starts a coroutine on the plugin host that sends
 * PulseCount pulses, each damaging enemies in a forward cone. The pulses stop early if the player
 * dies, teleports, staggers, swims, or stops holding the committed spear. The finally block then
 * removes the status effect. Cancel and Dispose stop the coroutine through the same host captured
 * in _host.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.WeaponArts;
using UnityEngine;

namespace PRIRONOR.Weapons.Spears {
    internal sealed class SpearGuardRuntime:IDisposable {
        private const int ColliderCapacity=128;
        private static readonly int CharacterMask=LayerMask.GetMask("character",
            "character_net");
        private static readonly int Obstacles=LayerMask.GetMask("Default","static_solid",
            "Default_small","piece","terrain","vehicle");
        /// <summary>
        /// A single shared wait of 3 / 6 = 0.5 seconds is reused between all pulses.
        /// </summary>
        private static readonly WaitForSeconds PulseDelay=new WaitForSeconds(SpearGuardRules.DurationSeconds/SpearGuardRules.PulseCount);

        private readonly SwordPlayerSession _session;
        private readonly Collider[] _colliders=new Collider[ColliderCapacity];
        private readonly HashSet<int> _hitTargets=new HashSet<int>();
        private ItemDrop.ItemData _committedWeapon;
        private Coroutine _execution;
        private MTSwordPlugin _host;
        private double _availableAt;
        private bool _disposed;

        internal SpearGuardRuntime(SwordPlayerSession session) { _session=session; }

        internal float CooldownRemaining=>Mathf.Max(0f,(float)(_availableAt-Time.timeAsDouble));
        internal SpearGuardAvailability Availability {
            get {
                Player player=_session.Player;
                // Swimming is not rejected here; the pulse loop ends when the player swims.
                if(_disposed||player==null||!ReferenceEquals(player,Player.m_localPlayer)||
                    !player.IsOwner()||player.IsDead()||player.IsTeleporting()||
                    player.IsStaggering()) return SpearGuardAvailability.InvalidState;
                return SpearGuardRules.Evaluate(player.GetCurrentWeapon()?.m_shared?.m_skillType==
                    Skills.SkillType.Spears,_session.WeaponMastery.Rank(WeaponMasteryKind.Spears),
                    WeaponTalents.Available(player),Time.timeAsDouble,_availableAt);
            }
        }

        internal bool TryExecute(out SpearGuardAvailability result) {
            result=Availability;
            if(_disposed||result!=SpearGuardAvailability.Ready) return false;
            // The host must exist because it runs and stops the coroutine. If it is missing, the
            // method returns false while result still reads Ready.
            _host=MTSwordPlugin.Current;
            if(_host==null) return false;
            Player player=_session.Player;
            // Clearing any earlier guard first means activating again restarts the effect and the
            // pulse sequence instead of stacking them.
            Cancel();
            // A null result means the status effect was not added. The method then fails before
            // any stamina, cooldown or training is spent.
            if(player.GetSEMan()?.AddStatusEffect(SpearGuardEffect.Hash,true,0,0f,-1)==
                null) { result=SpearGuardAvailability.InvalidState; return false; }
            // The exact item held now is recorded. Swapping to another item, even another spear,
            // ends the pulses.
            _committedWeapon=player.GetCurrentWeapon();
            player.UseStamina(WeaponTalents.Cost(player,SpearGuardRules.StaminaCost));
            _availableAt=Time.timeAsDouble+WeaponTalents.Cooldown(_session.Player,
                Skills.SkillType.Spears,SpearGuardRules.CooldownSeconds);
            _session.TrainWeapon(WeaponMasteryKind.Spears,SpearGuardRules.RequiredRank);
            // Success is reported only if the coroutine was actually started.
            _execution=_host.StartCoroutine(Execute(player));
            return _execution!=null;
        }

        /// <summary>
        /// The first pulse fires immediately and later ones follow every 0.5 s: pulses at 0, 0.5, …
        /// 2.5 s, then a final wait ends the guard at about 3 s.
        /// </summary>
        private IEnumerator Execute(Player player) {
            try {
                for(int pulse=0;pulse<SpearGuardRules.PulseCount;pulse++) {
                    if(_disposed||player==null||!player.IsOwner()||player.IsDead()||
                        player.IsTeleporting()||player.IsStaggering()||player.IsSwimming()||
                        !ReferenceEquals(player.GetCurrentWeapon(),_committedWeapon)||
                        player.GetCurrentWeapon()?.m_shared?.m_skillType!=Skills.SkillType.Spears)
                        yield break;
                    // Rank and range are read again on each pulse, so mastery gained during the
                    // guard applies to the following pulses.
                    int rank=_session.WeaponMastery.Rank(WeaponMasteryKind.Spears);
                    float range=SpearGuardRules.Range(rank);
                    Vector3 center=player.transform.position;
                    Vector3 forward=player.transform.forward;
                    WeaponArtVfxRpc.Send(WeaponArtVfxRpc.Shape.SpikeGuard,
                        center+Vector3.up*1.1f,forward,range);
                    PulseHit(player,rank,center,forward,range);
                    yield return PulseDelay;
                }
            } finally {
                // This runs when the loop finishes or exits early. It clears the handle and
                // removes the guard effect for the owning player.
                _execution=null;
                if(player!=null&&player.IsOwner())
                    player.GetSEMan()?.RemoveStatusEffect(SpearGuardEffect.Hash,false);
            }
        }

        /// <summary>
        /// Weapon damage is recomputed from the current weapon on every pulse, not stored at
        /// activation.
        /// </summary>
        private void PulseHit(Player player,int rank,Vector3 origin,Vector3 forward,float range) {
            ItemDrop.ItemData weapon=player.GetCurrentWeapon();
            if(weapon==null) return;
            int count=Physics.OverlapSphereNonAlloc(origin+Vector3.up*0.9f,range+1f,_colliders,
                CharacterMask,QueryTriggerInteraction.Ignore);
            // A full 128-slot result may be incomplete, so the whole pulse is skipped.
            if(count>=_colliders.Length) { Clear(count); return; }
            HitData.DamageTypes damage=weapon.GetDamage();
            damage.Modify(SpearGuardRules.DamageMultiplier(rank,player.GetSkillFactor(Skills.SkillType.Spears)));
            _hitTargets.Clear();
            // cos 55° ≈ 0.574. A target 60° off the facing gives a dot product of 0.5 and is
            // rejected.
            float cosine=Mathf.Cos(SpearGuardRules.HalfAngleDegrees*Mathf.Deg2Rad);
            for(int i=0;i<count;i++) {
                Collider collider=_colliders[i];
                if(collider==null) continue;
                Character target=collider.GetComponentInParent<Character>();
                if(target==null||ReferenceEquals(target,player)||target.IsDead()||target.IsTamed()||
                    !BaseAI.IsEnemy(player,target)) continue;
                int identity=target.GetInstanceID();
                if(!_hitTargets.Add(identity)) continue;
                Vector3 targetPoint=target.GetCenterPoint();
                Vector3 offset=targetPoint-origin;
                // Targets more than 2.5 m above or below are skipped. Line of sight is traced from
                // 1 m above the player's position.
                if(Mathf.Abs(offset.y)>2.5f||Physics.Linecast(origin+Vector3.up,targetPoint,
                    Obstacles,QueryTriggerInteraction.Ignore)) continue;
                offset.y=0f;
                float distance=offset.sqrMagnitude;
                if(distance>range*range) continue;
                // Targets within about 3 cm horizontally skip the angle test, since their
                // direction is not meaningful.
                if(distance>.001f&&Vector3.Dot(forward,offset.normalized)<cosine) continue;
                HitData hit=new HitData();
                hit.m_point=target.GetCenterPoint();
                // Knockback follows the player's facing, not the direction from the player to the
                // target.
                hit.m_dir=forward;
                hit.m_attacker=player.GetZDOID();
                hit.m_damage=damage.Clone();
                hit.m_pushForce=SpearGuardRules.Knockback;
                hit.m_staggerMultiplier=SpearGuardRules.Stagger;
                WeaponTalents.Hit(target,hit,false);
                target.Damage(hit);
            }
            Clear(count);
        }

        private void Clear(int count) { for(int i=0;i<count;i++) _colliders[i]=null; }

        /// <summary>
        /// Cancel removes the guard effect even when no coroutine is running. Stopping needs both
        /// the handle and the host that started it.
        /// </summary>
        internal void Cancel() {
            Player player=_session.Player;
            if(player!=null&&player.IsOwner())
                player.GetSEMan()?.RemoveStatusEffect(SpearGuardEffect.Hash,false);
            if(_execution!=null&&_host!=null) { _host.StopCoroutine(_execution); _execution=null; }
        }

        /// <summary>
        /// The disposed flag blocks later TryExecute calls and ends any pulse loop still running at
        /// its next check.
        /// </summary>
        public void Dispose() { _disposed=true; Cancel(); }
    }
}
