/*
 * Registers three timed status effects (minor shield, arrow barrier and stone skin) with Jotunn's
 * ItemManager, and applies the first two to a player through the player's SEMan. Registration runs
 * once. Both apply methods refuse to act unless ObjectDB already holds the effect's hash, so
 * Register must have run and the effects must have reached ObjectDB before any cast. Each apply
 * reports success only when SEMan hands back an instance of the expected effect type.
 */
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Localization;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Icons;
namespace PRIRONOR.Magic.Execution
{
 internal static class MagicBarrierEffectRegistration
 {
  /// <summary>
  /// Set only after all three effects were added, so an early call made while ItemManager.Instance
  /// is null leaves it false and a later call can still register.
  /// </summary>
  private static bool _registered;
  internal static void Register()
  {
   if(_registered||ItemManager.Instance==null)return;
   var minor=UnityEngine.ScriptableObject.CreateInstance<MinorShieldStatusEffect>();
   minor.name="MT_Magic_MinorShield";
   minor.m_name=Tr.Token("status_minor_shield_name");
   minor.m_tooltip=Tr.Token("status_minor_shield_description");
   // Lifetimes are in seconds: the minor shield and stone skin last 60 and the arrow barrier lasts
   // 45.
   minor.m_ttl=60f;
   SetIcon(minor,"hechizo_escudo_menor");
   ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(minor,false));

   var barrier=UnityEngine.ScriptableObject.CreateInstance<ArrowBarrierStatusEffect>();
   barrier.name="MT_Magic_ArrowBarrier";
   barrier.m_name=Tr.Token("status_arrow_barrier_name");
   barrier.m_tooltip=Tr.Token("status_arrow_barrier_description");
   barrier.m_ttl=45f;
   SetIcon(barrier,"hechizo_barrera_flechas");
   ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(barrier,false));

   var stone=UnityEngine.ScriptableObject.CreateInstance<StoneSkinStatusEffect>();
   stone.name="MT_Magic_StoneSkin";
   stone.m_name=Tr.Token("status_stone_skin_name");
   stone.m_tooltip=Tr.Token("status_stone_skin_description");
   stone.m_ttl=60f;
   SetIcon(stone,"hechizo_piel_piedra");
   ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(stone,false));

   _registered=true;
  }

  internal static void SetIcon(StatusEffect effect,string iconId)
  {
   // On a headless server, or when IconService has no texture for the id, m_icon is left unset and
   // the effect registers without an icon.
   if(Jotunn.Managers.GUIManager.IsHeadless())return;
   UnityEngine.Texture2D icon=IconService.GetIcon(iconId);
   if(icon==null)return;
   // The sprite covers the whole texture, with its pivot at the centre and 100 pixels per unit.
   effect.m_icon=UnityEngine.Sprite.Create(icon,new UnityEngine.Rect(0,0,icon.width,icon.height),new UnityEngine.Vector2(0.5f,0.5f),100);
  }
 }

 internal static class MagicBarrierExecutor
 {
  /// <summary>
  /// The capacity comes from MagicBarrierRules and is passed as the fourth argument of
  /// AddStatusEffect, with the timer reset requested; a capacity of zero or less aborts before
  /// SEMan is touched.
  /// </summary>
  internal static bool TryApplyMinorShield(Player player,float powerMultiplier)
  {
   if(player==null||player.IsDead()||ObjectDB.instance==null)return false;
   float capacity=MagicBarrierRules.CalculateMinorShieldCapacity(powerMultiplier);
   if(capacity<=0f)return false;
   if(ObjectDB.instance.GetStatusEffect(MinorShieldStatusEffect.Hash)==null)return false;

   var effects=player.GetSEMan();
   if(effects==null)return false;

   var applied=effects.AddStatusEffect(MinorShieldStatusEffect.Hash,true,0,capacity);
   return applied is MinorShieldStatusEffect;
  }

  internal static bool TryApplyArrowBarrier(Player player,float duration)
  {
   // The NaN check is needed because NaN <= 0 is false and would otherwise pass; an infinite
   // duration is rejected as well.
   if(player==null||player.IsDead()||ObjectDB.instance==null||duration<=0f||float.IsNaN(duration)||float.IsInfinity(duration))return false;
   if(ObjectDB.instance.GetStatusEffect(ArrowBarrierStatusEffect.Hash)==null)return false;
   var effects=player.GetSEMan();
   return effects!=null&&effects.AddStatusEffect(ArrowBarrierStatusEffect.Hash,true,0,duration) is ArrowBarrierStatusEffect;
  }
 }
}
