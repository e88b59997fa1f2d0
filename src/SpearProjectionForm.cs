/*
 * An echo form for the spear kinds. Lightning converts captured damage and still shows when
 * silent, fire adds ember stacks to each hit, and the other kinds draw a lance effect.
 */
using PRIRONOR.Weapons.Presentation;using PRIRONOR.Weapons.WeaponArts;namespace PRIRONOR.Weapons.Spears{internal sealed class SpearProjectionForm:EchoForm{internal const int Water=1,Fire=2,Lightning=3;readonly int _kind;internal SpearProjectionForm(int kind):base(true)=>_kind=kind;protected override bool ShowsWhenSilent=>_kind==Lightning;internal override void Capture(WeaponArtExecution e){if(_kind==Lightning)SpearLightningDamage.Convert(ref e.Damage);}
/// <summary>
/// Plays only pulse 0, and only when start and end lie within 12 of each other (the squared limit
/// is 144).
/// </summary>
internal override void AdjustHit(WeaponArtExecution e,Character target,HitData hit){if(_kind==Fire)SpearEmberStacks.Apply(e.Player,target,hit);}internal override void Play(WeaponArtDefinition d,UnityEngine.Vector3 start,UnityEngine.Vector3 end,int pulse){if(pulse!=0||(end-start).sqrMagnitude>144)return;
if(_kind==Lightning){if(!Jotunn.Managers.GUIManager.IsHeadless())SwordElementalVisuals.Thunder(end);return;}ElementalLanceFx.Fire(start,end,_kind==Water,42,_kind==Fire);}}}
