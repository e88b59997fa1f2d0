/*
 * Adds one mid-air jump for the local player. A Harmony prefix on Character.Jump sends airborne
 * jumps to TryJump, which checks unlock, eligibility and payment and then starts a movement
 * operation through the movement service. The service then calls Step, which pays eitr and applies
 * the upward impulse. Contact with the ground or water, reported by both patches, clears the used
 * flag. The static _local holds the one component that all of these calls share.
 */
using HarmonyLib;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Touki.Kernel;
using PRIRONOR.Touki.Progression;
using PRIRONOR.Touki.Resources;
using UnityEngine;
namespace PRIRONOR.Touki.Step;
internal sealed class ToukiAirJump:MonoBehaviour,IMovementOperation
{
static readonly AccessTools.FieldRef<Character,Rigidbody>Body=AccessTools.FieldRefAccess<Character,Rigidbody>("m_body");
static readonly AccessTools.FieldRef<Character,float>MaxAirAltitude=AccessTools.FieldRefAccess<Character,float>("m_maxAirAltitude");
static ToukiAirJump _local;
Player _player;
Rigidbody _body;
GameObject _dust;
IMovementToken _token;
/// <summary>
/// _used limits each flight to one air jump. _applied records whether Step actually applied the
/// impulse.
/// </summary>
bool _used,_applied;
void Awake(){_player=GetComponent<Player>();_body=_player!=null?Body(_player):null;_dust=ZNetScene.instance!=null?ZNetScene.instance.GetPrefab("fx_land"):null;_local=this;}
void OnEnable(){if(_player!=null)_player.m_onDeath+=ResetFlight;}
void OnDisable(){if(_player!=null)_player.m_onDeath-=ResetFlight;ResetFlight();}
void OnDestroy(){if(_local==this)_local=null;}
internal static void DisableLocal(){if(_local!=null)_local.enabled=false;}
internal static void ObserveContact(Character character){if(_local!=null&&character==_local._player&&(character.IsOnGround()||character.IsSwimming()))_local.ResetFlight();}
void ResetFlight(){_token?.Dispose();_token=null;_used=false;}
/// <summary>
/// With reserved set, the used flag is ignored, because TryJump marks the jump as used before Step
/// runs.
/// </summary>
bool Eligible(bool reserved=false)=>_player!=null&&_player==Player.m_localPlayer&&_player.IsOwner()&&!_player.IsDead()&&!_player.IsAttached()&&!_player.IsTeleporting()&&!_player.IsStaggering()&&!_player.IsEncumbered()&&!_player.InDodge()&&!_player.IsKnockedBack()&&!_player.InAttack()&&!_player.IsFlying()&&!StepController.MovementBlocked(_player)&&!ToukiState.WearingMk&&ToukiSwimSwitches.DoubleJump&&CanAirJump(ToukiState.IsAwakenedFor(_player),ToukiState.GetLevel(_player),ToukiState.IsMantleActiveFor(_player),_used&&!reserved,_player.IsOnGround(),_player.IsSwimming());
static bool CanAirJump(bool awakened,int level,bool mantle,bool used,bool grounded,bool swimming)=>awakened&&level>=ToukiSwimSwitches.AirJumpLevel&&(mantle||level>=ToukiSwimSwitches.AirJumpMantleBelowLevel)&&!used&&!grounded&&!swimming;
internal static bool TryJump(Player player)
{
 if(MTToukiPlugin.Current==null||!ToukiMobilityRules.Unlocked(ToukiState.IsAwakenedFor(player),ToukiState.GetLevel(player))||!MTFoundationPlugin.TryGetMovement(out IMovementService movement)||movement.HasActiveMovement)return false;
 // Reuses the player's component or adds one, so _local always follows the current player.
 if(_local==null||_local._player!=player)_local=player.GetComponent<ToukiAirJump>()??player.gameObject.AddComponent<ToukiAirJump>();
 if(!_local.enabled)_local.enabled=true;
 if(!_local.Eligible()||_local._body==null)return false;
// Eitr too low for the cost: the player is told and the original jump goes ahead.
if(SelectPayment(player)==WarcryPayment.Charge){player.Message(MessageHud.MessageType.TopLeft,Localization.Tr.Value("air_jump_charge"));return false;}
 // Status-effect jump modifiers that cancel upward force also block the air jump.
 Vector3 probe=Vector3.up;player.GetSEMan().ApplyStatusEffectJumpMods(ref probe);if(probe.y<=0f)return false;
 _local._applied=false;
 if(!movement.TryStart(new MovementRequest(_local,0),out IMovementToken token)||token==null||!token.IsActive)return false;
 _local._used=true;_local._token=token;return true;
}
public bool Step(float deltaTime)
{
 Rigidbody rb=_body;Character self=_player;
 if(!enabled||MTToukiPlugin.Current==null||!Eligible(true)||rb==null||!Pay(_player))return false;
 Vector3 velocity=rb.linearVelocity;
 // Falling speed is discarded, then the jump force is added, scaled by level capped at 10. For
 // example, with a jump force of 8 and 0.05 per level, level 4 adds 8 × 1.2 = 9.6.
 velocity.y=Mathf.Max(velocity.y,0f)+self.m_jumpForce*(1f+Mathf.Min(10,ToukiState.GetLevel(_player))*ToukiSwimSwitches.AirJumpImpulsePerLevel);
 // Resets the recorded peak altitude to the current height.
 rb.linearVelocity=velocity;MaxAirAltitude(self)=self.transform.position.y;_applied=true;
 if(_dust!=null)UnityEngine.Object.Instantiate(_dust,self.transform.position,Quaternion.identity);
 // Both exits return false; _applied is what tells Stop whether the impulse happened.
 return false;
}
static WarcryPayment SelectPayment(Player player)=>WarcryPaymentRules.Select(player.GetEitr(),ToukiSwimSwitches.AirJumpCost);
static bool Pay(Player player)=>SelectPayment(player)==WarcryPayment.Touki&&UseMana(player,ToukiSwimSwitches.AirJumpCost);
static bool UseMana(Player player,float cost){player.UseEitr(cost);return true;}
/// <summary>
/// If the operation ends before the impulse was applied, the jump is given back.
/// </summary>
public void Stop(MovementStopReason reason){_token=null;if(!_applied)_used=false;}
}
[HarmonyPatch(typeof(Character),"Jump")]internal static class ToukiAirJumpInputPatch
{
static bool Prefix(Character __instance)
{
 // Contact is checked first, so landing clears the used flag before any new attempt.
 if(__instance is not Player player||player!=Player.m_localPlayer)return true;ToukiAirJump.ObserveContact(player);
 // On the ground or swimming, the normal jump runs; in the air it runs only if no air jump
 // started.
 return player.IsOnGround()||player.IsSwimming()||!ToukiAirJump.TryJump(player);
}
}
[HarmonyPatch(typeof(Character),"UpdateGroundContact")]internal static class ToukiAirJumpGroundPatch
{static void Postfix(Character __instance)=>ToukiAirJump.ObserveContact(__instance);}
