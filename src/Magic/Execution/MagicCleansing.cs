/*
 * Strips harmful status effects from a living character. Poison is always removed; unless
 * poisonOnly is set, burning, frost, wet, tared and smoked are removed as well. The result tells
 * whether at least one effect was present and removed.
 */
using PRIRONOR.Magic.Definitions;
namespace PRIRONOR.Magic.Execution
{
 internal static class MagicCleansing
 {
  /// <summary>
  /// Effect ids are the stable hashes of the effect names, computed once and compared against
  /// SEMan's entries.
  /// </summary>
  private static readonly int PoisonHash="Poison".GetStableHashCode();
  private static readonly int[] OtherHarmful=new[]{
   "Burning".GetStableHashCode(),
   "Frost".GetStableHashCode(),
   "Wet".GetStableHashCode(),
   "Tared".GetStableHashCode(),
   "Smoked".GetStableHashCode()
  };

  internal static bool Cleanse(Character target,bool poisonOnly)
  {
   if(target==null||target.IsDead())return false;
   var effects=target.GetSEMan();
   if(effects==null)return false;
   bool anyRemoved=Remove(effects,PoisonHash);
   if(poisonOnly)return anyRemoved;
   // The |= operator keeps the loop from short-circuiting, so every listed effect is tried even
   // after one is removed.
   for(int i=0;i<OtherHarmful.Length;i++)anyRemoved|=Remove(effects,OtherHarmful[i]);
   return anyRemoved;
  }

  private static bool Remove(SEMan effects,int statusHash)
  {
   if(!effects.HaveStatusEffect(statusHash))return false;
   effects.RemoveStatusEffect(statusHash,false);return true;
  }
 }
}
