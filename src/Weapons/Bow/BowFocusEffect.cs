/*
 * A status effect that marks active focus, identified by the stable hash of its name. Stop ends
 * the focus animation speed and clears the owner's visual.
 */
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;
namespace PRIRONOR.Weapons.Bow;
internal sealed class BowFocusEffect : StatusEffect
{
    internal const string EffectName = "MT_Sword_BowFocus_v2";
    internal static readonly int Hash = StringExtensionMethods.GetStableHashCode(EffectName);
    public override void Stop()
    {
        BowFocusAnimationSpeed.End(m_character);
        if (m_character is Player player && player.IsOwner()) BowFocusVfxRpc.Broadcast(player, 0f);
        base.Stop();
    }
}
