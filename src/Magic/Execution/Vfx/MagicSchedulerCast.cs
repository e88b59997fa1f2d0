/*
 * Carries per-cast values such as power, charge and school rank, along with talent and
 * support-target data; area and heat are worked out from charge and rank on each read.
 */
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Talents;
using UnityEngine;
namespace PRIRONOR.Magic.Execution.Vfx
{public struct MagicCastContext
{
  public float Power;
  public float Charge;
  public float ManaCostFactor;
  public MagicCastContext(float power,float charge,int schoolRank)
    :this(power,charge,schoolRank,null)
  {
  }
  internal MagicTalentCast TalentCast;
  internal float TalentRangeFactor;
  internal MagicCastContext(float power,float charge,int schoolRank,Character supportTarget)
  {
    TalentCast=null;
    TalentRangeFactor=1f;
    Power=power;
    ManaCostFactor=0f;
    // Charge is clamped to at least 1, so a zero or negative charge counts as 1.
    Charge=charge<1f?1f:charge;
    SchoolRank=schoolRank;
    SupportTarget=supportTarget;
    HasSupportTarget=supportTarget!=null;
  }
  public float AreaMult=>MagicChargeRules.AreaScale(Charge);
  public float Heat=>MagicChargeRules.Heat(Charge,SchoolRank);
  public int SchoolRank;
  public Character SupportTarget;
  public bool HasSupportTarget;
  public bool AtLeast(MagicRank rank)=>SchoolRank>=(int)rank;
  /// <summary>
  /// Returns a modified copy; because this is a struct, the original context stays unchanged.
  /// </summary>
  public MagicCastContext WithPower(float power)
  {
    MagicCastContext c=this;
    c.Power=power;
    return c;
  }
}
}
