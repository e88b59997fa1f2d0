/*
 * Tracks which spear projection art a player has prepared, along with its limited charges and
 * per-kind cooldowns. Toggle arms a kind, and each art melee swing (OnMelee) or spear throw
 * (Release) then spends one charge. The first spend starts a time window. Expire drops the
 * preparation once that window lapses or the player can no longer use the art. Clear starts that
 * kind's cooldown only if a charge was spent, so toggling off unused costs nothing.
 */
using PRIRONOR.Weapons.Kernel;using PRIRONOR.Weapons.Presentation;using PRIRONOR.Weapons.Progression;using PRIRONOR.Weapons.Techniques.Rules;using System;using UnityEngine;
namespace PRIRONOR.Weapons.Spears{using static SpearProjectionRules;internal struct SpearProjectionCharges{internal int Left{readonly get;private set;}internal int Maximum{readonly get;private set;}internal float Window{readonly get;private set;}double _until;
/// <summary>
/// An _until of zero means the window has not started. Maximum uses baseCharges when positive,
/// otherwise the rank's physical charges, plus at most one extra. The window multiplier is clamped
/// to 1–1.1, and NaN is treated as 1.
/// </summary>
internal bool Used=>_until>0;internal void Arm(int rank,int extraCharges=0,float equippedMultiplier=1,int baseCharges=0){Maximum=(baseCharges>0?baseCharges:ChargedArtRules.PhysicalCharges(rank))+Math.Max(0,Math.Min(1,extraCharges));Left=Maximum;Window=ChargedArtRules.PhysicalWindow(rank)*(float.IsNaN(equippedMultiplier)?1:Math.Max(1,Math.Min(1.1f,equippedMultiplier)));_until=0;}
/// <summary>
/// Before the first spend this reports the full window. After it, it reports the time left until
/// _until, and zero once no charges remain.
/// </summary>
internal float Remaining(double now)=>Left>0?_until>0?(float)Math.Max(0,_until-now):Window:0;internal bool Expired(double now)=>Left>0&&_until>0&&now>=_until;
/// <summary>
/// Rejects non-finite or negative times, an empty stock and a lapsed window. Only the first
/// accepted spend starts the window.
/// </summary>
internal bool Spend(double now){if(double.IsNaN(now)||double.IsInfinity(now)||now<0||Left<=0||Expired(now))return false;if(_until<=0)_until=now+Window;Left--;return true;}
internal void Clear(){Left=Maximum=0;Window=0;_until=0;}}
/// <summary>
/// _cooldowns holds absolute expiry times, indexed by kind. _kind is -1 when nothing is prepared.
/// </summary>
internal sealed class SpearProjectionRuntime{readonly SwordPlayerSession _session;SpearProjectionCharges _copies;readonly double[] _cooldowns=new double[Ids.Length];int _kind=-1;
internal SpearProjectionRuntime(SwordPlayerSession session){_session=session;}
internal string PreparedId=>_kind<0?null:Ids[_kind];internal int Charges=>_copies.Left;internal int Maximum=>_copies.Maximum;internal float Window=>_copies.Window;internal float Remaining=>_copies.Remaining(Time.timeAsDouble);
/// <summary>
/// The Eikthyr check runs only for lightning, the one kind that Unlocked gates on it.
/// </summary>
internal bool Known(int kind){int rank=_session.WeaponMastery.Rank(WeaponMasteryKind.Spears);return Unlocked(kind,rank,kind==3&&EikthyrGate.Met(rank));}
/// <summary>
/// Kinds out of range report no cooldown instead of indexing, so Ready(-1) fails through Known.
/// </summary>
internal float Cooldown(int kind)=>kind<0||kind>=_cooldowns.Length?0:Mathf.Max(0,(float)(_cooldowns[kind]-Time.timeAsDouble));
internal bool Ready(int kind)=>Known(kind)&&Cooldown(kind)<=0&&_session.Player!=null&&!_session.Player.IsDead()&&!_session.Player.IsStaggering()&&!_session.Player.IsTeleporting()&&!_session.Player.IsSwimming()&&_session.Player.GetCurrentWeapon()?.m_shared?.m_skillType==Skills.SkillType.Spears;
/// <summary>
/// Drops stale state first. Choosing the prepared kind again clears it and still returns true. A
/// new kind must be ready before the old preparation is cleared and the new charges are armed.
/// </summary>
internal bool Toggle(string id)
{Expire();int kind=Kind(id);if(kind==_kind&&kind>=0){Clear();return true;}if(!Ready(kind))return false;Clear();_kind=kind;int rank=_session.WeaponMastery.Rank(WeaponMasteryKind.Spears);_copies.Arm(rank,0,1,SpearProjectionRules.Charges(kind,rank));MTSwordPlugin.Current?.RefreshActionUsage(id);_session.KeepOnlyPreparedAttack(id);return true;}
internal void Expire(){if(_kind>=0&&(_copies.Expired(Time.timeAsDouble)||_session.Player==null||_session.Player.IsDead()||_session.Player.IsTeleporting()||_session.Player.IsStaggering()||_session.Player.IsSwimming()||_session.Player.GetCurrentWeapon()?.m_shared?.m_skillType!=Skills.SkillType.Spears))Clear();}
/// <summary>
/// The cooldown is the talent-adjusted base of 18 s. It is written before _kind resets, because it
/// is indexed by kind.
/// </summary>
internal void Clear()
{if(_kind<0)return;string name=PreparedId;if(_kind>=0&&_copies.Used)_cooldowns[_kind]=Time.timeAsDouble+Talents.WeaponTalents.Cooldown(_session.Player,Skills.SkillType.Spears,SpearProjectionRules.Cooldown);_kind=-1;_copies.Clear();MTSwordPlugin.Current?.RefreshActionUsage(name);_session.RefreshPreparationVisual();}
/// <summary>
/// A melee swing spends a charge only when the art strike succeeds, and the last charge clears the
/// preparation.
/// </summary>
internal void OnMelee(){Expire();if(_kind<0||!Ready(_kind))return;if(!_session.WeaponArts.Strike(SpearProjectionMelee.For(_kind),1))return;_copies.Spend(Time.timeAsDouble);if(_copies.Left==0)Clear();else _session.RefreshPreparationVisual();}
/// <summary>
/// Spawns a projection shot from the attack's projectile prefab. Returns false if nothing is
/// prepared, the kind is not ready, or the prefab has no Projectile.
/// </summary>
internal bool Release(Attack attack)
{
Expire();if(_kind<0||!Ready(_kind))return false;Player player=_session.Player;ItemDrop.ItemData weapon=player.GetCurrentWeapon();GameObject projectile=attack.m_attackProjectile;if(projectile==null||projectile.GetComponent<Projectile>()==null)return false;
// If geometry lies between the player's centre and the spawn point, the shot moves to 0.05 behind
// the blocking point, along the player's facing.
SpearProjectionAttack.SpawnPoint(attack,out Vector3 position,out Vector3 direction);direction.Normalize();if(Physics.Linecast(player.GetCenterPoint(),position,out RaycastHit blocked,WeaponArts.WeaponArtExecution.Obstacles,QueryTriggerInteraction.Ignore))position=blocked.point-player.transform.forward*.05f;
// Builds damage, push and stagger from the weapon and the attack, with the skill factor rolled
// once for the whole shot.
float randomFactor=player.GetRandomSkillFactor(Skills.SkillType.Spears);HitData hit=new HitData{m_damage=weapon.GetDamage(),m_skill=Skills.SkillType.Spears,m_pushForce=weapon.m_shared.m_attackForce*attack.m_forceMultiplier*randomFactor,m_staggerMultiplier=attack.m_staggerMultiplier,m_blockable=weapon.m_shared.m_blockable,m_dodgeable=weapon.m_shared.m_dodgeable};
hit.m_itemLevel=(short)weapon.m_quality;hit.m_itemWorldLevel=(byte)weapon.m_worldLevel;hit.m_toolTier=(short)weapon.m_shared.m_toolTier;hit.m_backstabBonus=weapon.m_shared.m_backstabBonus;hit.m_skillLevel=player.GetSkillLevel(Skills.SkillType.Spears);hit.m_skillRaiseAmount=attack.m_raiseSkillAmount;hit.m_hitType=HitData.HitType.PlayerHit;hit.m_healthReturn=attack.m_attackHealthReturnHit;hit.m_eitrAdd=attack.m_attackEitrAdd;hit.m_variant=weapon.m_shared.m_hitVariant;if(weapon.m_shared.m_attackStatusEffect!=null&&(weapon.m_shared.m_attackStatusEffectChance>=1||UnityEngine.Random.value<weapon.m_shared.m_attackStatusEffectChance))hit.m_statusEffectHash=weapon.m_shared.m_attackStatusEffect.NameHash();
// Fire moves a quarter of blunt, slash and pierce into fire, so 40 pierce becomes 30 pierce plus
// 10 fire.
if(_kind==3)SpearLightningDamage.Convert(ref hit.m_damage);if(_kind==2){float ember=(hit.m_damage.m_blunt+hit.m_damage.m_slash+hit.m_damage.m_pierce)*.25f;hit.m_damage.m_blunt*=.75f;hit.m_damage.m_slash*=.75f;hit.m_damage.m_pierce*=.75f;hit.m_damage.m_fire+=ember;}
hit.SetAttacker(player);SpearProjectionAttack.Modify(attack,hit,randomFactor);player.GetSEMan().ModifyAttack(Skills.SkillType.Spears,ref hit);
// The spawned copy respawns no item and spawns nothing on hit. The flight receives this hit as its
// splash template.
Projectile shot=UnityEngine.Object.Instantiate(projectile,position,Quaternion.LookRotation(direction)).GetComponent<Projectile>();shot.m_respawnItemOnHit=false;shot.m_spawnOnHit=null;shot.m_spawnItem=null;shot.Setup(player,direction*attack.m_projectileVel,attack.m_attackHitNoise,hit,null,null);Talents.WeaponTalentProjectile.Attach(shot,player,_kind);SpearProjectionFlight.Attach(shot,player,hit,_kind);
// Drains durability and plays the trigger effects, then spends a charge and trains spear mastery.
// The last charge clears the preparation and starts the cooldown.
if(weapon.m_shared.m_useDurability)weapon.m_durability-=weapon.m_shared.m_useDurabilityDrain*Game.m_durabilityRate;weapon.m_shared.m_triggerEffect.Create(position,Quaternion.LookRotation(direction),null,1,-1,player.GetZDOID());attack.m_triggerEffect.Create(position,Quaternion.LookRotation(direction),null,1,-1,player.GetZDOID());SpearProjectionVisual.Tag(shot,_kind);MeleeArtEcho.Send(player,false);_copies.Spend(Time.timeAsDouble);_session.TrainWeapon(WeaponMasteryKind.Spears,1);if(_copies.Left==0)Clear();else _session.RefreshPreparationVisual();return true;}}}
