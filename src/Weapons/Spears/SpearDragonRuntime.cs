/*
 * Runs the spear dragon leap for the local player. Availability combines live player checks with
 * SpearDragonRules.Evaluate. TryExecute starts a SpearLeapOperation through the movement service
 * and only then commits stamina, cooldown, training and snapshots of damage, range and facing.
 * When the leap lands, the movement system calls Complete, which uses those snapshots for a ground
 * impact against enemies around the landing point. _token and _leap are set while a leap is
 * active. A non-null _token makes Availability report InvalidState, which blocks a second leap.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.MasteryArts;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.Techniques.AirSlash;
using PRIRONOR.Weapons.WeaponArts;
using UnityEngine;

namespace PRIRONOR.Weapons.Spears {
    internal sealed class SpearDragonRuntime:IDisposable {
        private const int ColliderCapacity=128;
        private static readonly int CharacterMask=LayerMask.GetMask("character",
            "character_net");
        private static readonly int ObstacleMask=LayerMask.GetMask("Default","static_solid",
            "Default_small","piece","terrain","vehicle");

        private readonly SwordPlayerSession _session;
        private readonly IMovementService _movement;
        private readonly Collider[] _colliders=new Collider[ColliderCapacity];
        private readonly HashSet<int> _hitTargets=new HashSet<int>();
        private IMovementToken _token;
        private SpearLeapOperation _leap;
        private HitData.DamageTypes _damage;
        private Vector3 _forward;
        private float _range;
        private double _availableAt;
        private bool _disposed;

        internal SpearDragonRuntime(SwordPlayerSession session,IMovementService movement) {
            _session=session;
            _movement=movement;
        }

        /// <summary>
        /// Clamped at zero. With the base CooldownSeconds of 0 this stays at zero unless
        /// WeaponTalents.Cooldown lengthens the cooldown.
        /// </summary>
        internal float CooldownRemaining=>Mathf.Max(0f,(float)(_availableAt-Time.timeAsDouble));
        internal SpearDragonAvailability Availability {
            get {
                Player player=_session.Player;
                // Only the owning local player qualifies. The art is also refused while swimming,
                // staggering or teleporting, and while a previous leap still holds a movement
                // token.
                if(_disposed||player==null||!ReferenceEquals(player,Player.m_localPlayer)||
                    !player.IsOwner()||player.IsDead()||player.IsTeleporting()||
                    player.IsStaggering()||player.IsSwimming()||_token!=null||_movement==null)
                    return SpearDragonAvailability.InvalidState;
                // Evaluate compares the talent-reported available stamina against the base
                // StaminaCost. TryExecute later checks the talent-adjusted cost with HaveStamina.
                return SpearDragonRules.Evaluate(player.GetCurrentWeapon()?.m_shared?.m_skillType==
                    Skills.SkillType.Spears,_session.WeaponMastery.Rank(WeaponMasteryKind.Spears),
                    WeaponTalents.Available(player),Time.timeAsDouble,_availableAt);
            }
        }

        internal bool TryExecute(out SpearDragonAvailability result) {
            result=Availability;
            if(_disposed||result!=SpearDragonAvailability.Ready) return false;
            Player player=_session.Player;
            ItemDrop.ItemData weapon=player.GetCurrentWeapon();
            // The player's facing is flattened to the horizontal plane. When it is almost vertical
            // (squared length under 0.001, about 0.03 long), world forward is used instead.
            Vector3 official=player.transform.forward;
            official.y=0f;
            if(official.sqrMagnitude<0.001f) official=Vector3.forward; else official.Normalize();
            // The launch velocity is the flat facing times 18 plus 11 upward; a player facing +X
            // launches at (18, 11, 0). Complete is passed in so the movement system reports the
            // outcome of the leap.
            SpearLeapOperation leap=new SpearLeapOperation(player,weapon,
                official*SpearDragonRules.ForwardSpeed+Vector3.up*SpearDragonRules.UpwardSpeed,
                true,true,Complete);
            IMovementToken token=null;
            // If the leap cannot start, any token that was returned is disposed so no inactive
            // movement stays registered.
            if(!leap.Valid||!_movement.TryStart(new MovementRequest(leap,20),out token)||
                token==null||!token.IsActive) {
                token?.Dispose();
                result=SpearDragonAvailability.InvalidState;
                return false;
            }
            // Stamina is checked after the movement starts because the leap can become invalid
            // during TryStart. Disposing the token ends the leap, and nothing has been spent yet.
            if(!leap.Valid||!player.HaveStamina(WeaponTalents.Cost(player,
                SpearDragonRules.StaminaCost))) {
                token.Dispose();
                result=leap.Valid?SpearDragonAvailability.InsufficientStamina:
                    SpearDragonAvailability.InvalidState;
                return false;
            }
            // _leap must be set before the leap can finish, because Complete ignores any operation
            // that is not the current _leap.
            leap.Token=token;
            _token=token;
            _leap=leap;
            int rank=_session.WeaponMastery.Rank(WeaponMasteryKind.Spears);
            // Damage and range are computed once, at launch. Complete reuses these stored values
            // on landing instead of reading the weapon again.
            _damage=weapon.GetDamage();
            _damage.Modify(SpearDragonRules.DamageMultiplier(rank,
                player.GetSkillFactor(Skills.SkillType.Spears)));
            // The final radius is the talent-adjusted rules range multiplied by the DragonReach
            // factor.
            _range=WeaponTalents.Reach(player,Skills.SkillType.Spears,SpearDragonRules.Range(rank))*
                SaintChoiceEffects.DragonReach();
            _forward=official;
            player.UseStamina(WeaponTalents.Cost(player,SpearDragonRules.StaminaCost));
            _availableAt=Time.timeAsDouble+WeaponTalents.Cooldown(_session.Player,
                Skills.SkillType.Spears,SpearDragonRules.CooldownSeconds);
            // Mastery is trained at the art's own RequiredRank tier, and only when a leap actually
            // launched.
            _session.TrainWeapon(WeaponMasteryKind.Spears,SpearDragonRules.RequiredRank);
            WeaponArtVfxRpc.Send(WeaponArtVfxRpc.Shape.DragonRise,
                player.transform.position+Vector3.up*0.2f,official,2.0f);
            return true;
        }

        /// <summary>
        /// Stale callbacks are dropped, for example a leap whose _leap was cleared by Cancel.
        /// Clearing the token first lets Availability allow the next leap even when no impact
        /// follows.
        /// </summary>
        private void Complete(SpearLeapOperation operation,MovementStopReason reason) {
            if(!ReferenceEquals(_leap,operation)) return;
            _token=null;
            _leap=null;
            // Only a leap that completed normally, landed and is still valid produces an impact.
            if(_disposed||reason!=MovementStopReason.Completed||!operation.Landed||
                !operation.Valid) return;
            Player player=_session.Player;
            Vector3 center=player.transform.position;
            GameCamera.instance?.AddShake(center,18f,0.8f,false);
            WeaponArtVfxRpc.Send(WeaponArtVfxRpc.Shape.DragonImpact,
                center+Vector3.up*0.3f,_forward,_range);
            Hit(player,center,_range,_damage,operation);
        }

        private void Hit(Player player,Vector3 center,float range,HitData.DamageTypes damage,
            SpearLeapOperation operation) {
            // The sphere is one metre wider than the range and raised 0.9 m. This gathers
            // candidates loosely; the exact radius, height and line-of-sight tests follow below.
            int count=Physics.OverlapSphereNonAlloc(center+Vector3.up*0.9f,range+1f,
                _colliders,CharacterMask,QueryTriggerInteraction.Ignore);
            // When the query fills all 128 slots, the set may be incomplete, so the whole impact
            // is skipped and the buffer is cleared.
            if(count>=_colliders.Length) { Clear(count); return; }
            _hitTargets.Clear();
            for(int i=0;i<count;i++) {
                Collider collider=_colliders[i];
                if(collider==null) continue;
                // A character can own several colliders. The instance-ID set ensures each enemy is
                // damaged once per impact.
                Character target=collider.GetComponentInParent<Character>();
                if(target==null||ReferenceEquals(target,player)||target.IsDead()||target.IsTamed()||
                    !BaseAI.IsEnemy(player,target)) continue;
                int identity=target.GetInstanceID();
                if(!_hitTargets.Add(identity)) continue;
                Vector3 point=target.GetCenterPoint();
                Vector3 offset=point-center;
                // Targets must be within 2.5 m vertically and within range horizontally. For
                // example, with range 4.55, a target 4 m away and 1 m up is hit if the line from
                // 0.9 m above the landing point is unobstructed.
                if(Mathf.Abs(offset.y)>2.5f) continue;
                offset.y=0f;
                if(offset.sqrMagnitude>range*range||Physics.Linecast(center+Vector3.up*0.9f,
                    point,ObstacleMask,QueryTriggerInteraction.Ignore)) continue;
                HitData hit=new HitData();
                hit.m_point=point;
                // Knockback points outward from the landing point. When the target is almost
                // directly above, the player's facing is used instead.
                hit.m_dir=offset.sqrMagnitude>0.001f?offset.normalized:player.transform.forward;
                hit.m_attacker=player.GetZDOID();
                hit.m_damage=damage.Clone();
                hit.m_pushForce=SpearDragonRules.Knockback;
                hit.m_staggerMultiplier=SpearDragonRules.Stagger;
                // Bleeding applies RendingEffect with a strength of 8% of physical damage, never
                // below 3. For example, 100 physical damage gives 8, and 20 gives 3.
                if(SaintChoiceEffects.DragonBleeds()) {
                    hit.m_statusEffectHash=RendingEffect.Hash;
                    hit.m_skillLevel=Mathf.Max(3f,
                        hit.m_damage.GetTotalPhysicalDamage()*0.08f);
                }
                WeaponTalents.Hit(target,hit,false);
                target.Damage(hit);
                // Stops hitting the remaining targets if applying damage invalidated the leap
                // operation.
                if(!operation.Valid) break;
            }
            Clear(count);
        }

        /// <summary>
        /// Clearing the slots releases the collider references held in the reusable buffer.
        /// </summary>
        private void Clear(int count) { for(int i=0;i<count;i++) _colliders[i]=null; }

        /// <summary>
        /// Dispose runs only once. It ends any active leap, so a later Complete does nothing.
        /// </summary>
        public void Dispose() { if(_disposed) return; _disposed=true; Cancel(); Clear(_colliders.Length); _hitTargets.Clear(); }
        /// <summary>
        /// Clearing _leap makes any later Complete callback for this leap return at its first
        /// check.
        /// </summary>
        internal void Cancel() { _token?.Dispose(); _token=null; _leap=null; }
    }
}
