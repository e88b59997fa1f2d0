using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Magic.Meditation;

/// <summary>
/// Post-meditation buff: more base mana and a faster reserve return.
/// </summary>
public sealed class SE_CalmMind : StatusEffect
{
    public const string StatusId = "MT_Magic_CalmMind";

    public static readonly int Hash = StatusId.GetStableHashCode();

    private static bool _registered;

    public static void Register()
    {
        // Registers once, and only after the item manager exists.
        if (_registered || ItemManager.Instance == null) return;

        SE_CalmMind se = ScriptableObject.CreateInstance<SE_CalmMind>();
        se.name = StatusId;
        se.m_name = "$mtmagic_se_calm_mind";
        se.m_tooltip = "$mtmagic_se_calm_mind_desc";
        // The real length is set in Apply.
        se.m_ttl = 300f; // refreshed on every meditation stop

        Texture2D tex = Foundation.Public.Icons.IconService.GetIcon("meditacion")
                     ?? Foundation.Public.Icons.IconService.GetIcon("base_mana_major");
        if (tex != null)
            se.m_icon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));

        // A repeated call after a successful registration does nothing because of the flag.
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
        _registered = true;
    }

    /// <summary>Applies (or refreshes) Calm Mind for the player's level.</summary>
    public static void Apply(Player player, float durationSeconds)
    {
        if (player == null || player.IsDead()) return;

        SEMan se = player.GetSEMan();
        if (se == null) return;

        // Re-add so the buff icon and remaining time always match.
        se.RemoveStatusEffect(Hash, quiet: true);
        StatusEffect status = se.AddStatusEffect(Hash, resetTime: true);
        if (status != null)
            status.m_ttl = Mathf.Min(durationSeconds, MagicMeditationRules.MaxBuffSeconds(MagicMeditationController.Level(player)));
    }

    /// <summary>
    /// Extra base mana the buff grants at the player's level, or 0 without it.
    /// </summary>
    public static float ManaBonus(Player player)
    {
        SEMan se = player != null ? player.GetSEMan() : null;
        if (se == null || !se.HaveStatusEffect(Hash)) return 0f;
        return MagicMeditationRules.ManaBonus(MagicMeditationController.Level(player));
    }

    /// <summary>Faster reserve regeneration.</summary>
    public override void ModifyEitrRegen(ref float eitrRegen)
    {
        // Only players get the bonus; at tier 4 regen rises by 20%.
        if (m_character is Player p)
            eitrRegen *= 1f + MagicMeditationRules.RegenBonus(MagicMeditationController.Level(p));
    }

    public override string GetTooltipString()
    {
        if (!(m_character is Player p))
        {
            // Without a player the tooltip has no level to show, so the plain description is used.
            return Localization.Tr.Get("se_calm_mind_desc");
        }
        int level = MagicMeditationController.Level(p);
        return string.Format(Localization.Tr.Get("se_calm_mind_tooltip"), level,
            Mathf.RoundToInt(MagicMeditationRules.ManaBonus(level) * 100f),
            Mathf.RoundToInt(MagicMeditationRules.RegenBonus(level) * 100f));
    }
}
