/*
 * Turns a knife action id into an ActionUsage describing its stamina cost, timings and charge
 * data. KnifePowerUsage gathers talent multipliers and prepared-attack state from the session, and
 * KnifeUsageRules scales fixed base numbers by them. Ids that are not supported give false and a
 * null usage.
 */
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.Techniques.Rules;
using PRIRONOR.Weapons.WeaponArts;
using static Skills;
namespace PRIRONOR.Weapons.Knives;
/// <summary>Knife prepared actions; the move policy remains its own law.</summary>
internal static class KnifePowerUsage
{
    internal static bool IsGlobal(string id) => id == "knife_deadly_rhythm" || id == "knife_veil" || id == "knife_ravenstep";
    internal static bool Supports(string id) => id == "knife_dance" || id == "knife_fan" || id == "knife_echo" || IsGlobal(id);
    internal static bool TryProject(string id, SwordPlayerSession session, out ActionUsage usage)
    {
        usage = null;
        if (!Supports(id)) return false;
        var player = session?.Player;
        // The knife talent context scales the dance, fan and echo. The three global actions take
        // their cost from the general art talents instead.
        var context = WeaponTalentProvider.Instance.For(player, WeaponTalents.Index(SkillType.Knives));
        var art = WeaponTalents.For(player);
        if (id == "knife_deadly_rhythm") { var definition = WeaponArtActions.Find(id); usage = KnifeUsageRules.Relentless(art.Cost, context.Duration, context.Cooldown, definition.Recovery); return true; }
        if (id == "knife_veil") { usage = KnifeUsageRules.Veil(art.Cost, art.Duration, art.Cooldown); return true; }
        if (id == "knife_ravenstep") { usage = KnifeUsageRules.Raven(art.Cost); return true; }
        if (id == "knife_dance") { usage = KnifeUsageRules.Dance(context.Cost, context.Duration, context.Cooldown); return true; }
        bool fan = id == "knife_fan";
        var attacks = session?.PreparedWeaponAttacks;
        // Charges and cooldown depend on whether the action is already prepared. A null session
        // counts as unloaded at rank 0.
        bool loaded = attacks?.IsPrepared(id) == true;
        int rank = session?.WeaponMastery.Rank(WeaponMasteryKind.Knives) ?? 0;
        bool followUp = fan && loaded && attacks.PulseIndex(id) > 0;
        bool timedOnly = ChargedArtRules.TimedOnly(id, rank);
        // Because ?? binds tighter than ?:, timed-only actions get 0. Other actions use the
        // prepared maximum, and fall back to the rank table only when there is no attack state.
        int capacity = timedOnly ? 0 : attacks?.Maximum(id) ?? (fan ? ChargedArtRules.FanCharges(rank) : ChargedArtRules.PhysicalCharges(rank));
        // The fallback is the rank window multiplied by context.Equipped, because * binds tighter
        // than ??.
        float window = attacks?.Window(id) ?? ChargedArtRules.PhysicalWindow(rank) * context.Equipped;
        usage = fan ? KnifeUsageRules.Fan(context.Cost, context.Cooldown, followUp, loaded, timedOnly, capacity, window)
            : KnifeUsageRules.Reflection(context.Cost, context.Cooldown, loaded, window);
        return true;
    }
}
internal static class KnifeUsageRules
{
    internal static ActionUsage Dance(float costMultiplier, float durationMultiplier, float cooldownMultiplier)
    {
        // With both multipliers at 1, the dance lasts 20 s and costs 18 stamina.
        float duration = 20f * durationMultiplier;
        return new ActionUsage(ActionCastKind.PreparedAttack, "stamina", 18f * costMultiplier,
            (float)WeaponTalentTimingRules.AfterWindow(duration, 10d, cooldownMultiplier), 0f, duration, 0f, 1);
    }
    internal static ActionUsage Veil(float costMultiplier, float durationMultiplier, float cooldownMultiplier)
    {
        float duration = 20f * durationMultiplier;
        return new(ActionCastKind.Instant, "stamina", 20f * costMultiplier, (float)WeaponTalentTimingRules.Recovery(25d, cooldownMultiplier, duration), 0f, duration);
    }
    internal static ActionUsage Relentless(float costMultiplier, float durationMultiplier, float cooldownMultiplier, WeaponArtRecovery policy)
    {
        float duration = 20f * durationMultiplier;
        return new(ActionCastKind.PreparedAttack, "stamina", 25f * costMultiplier, (float)WeaponArtUseRules.Recovery(policy, 45d, cooldownMultiplier, duration), 0f, duration);
    }
    /// <summary>
    /// The 22 and 0.16 are not scaled by talents. The 0.16 matches the delay RavenStepOperation
    /// waits before moving the player.
    /// </summary>
    internal static ActionUsage Raven(float costMultiplier) => new(ActionCastKind.PreparedAttack, "stamina", 25f * costMultiplier, 22f, 0f, 0.16f, 0f, 1);
    /// <summary>
    /// A loaded fan gets 0 in place of 12 × the cooldown multiplier. Timed-only fans report 0
    /// attacks, and a follow-up pulse takes its cost from KnifeFanRules.
    /// </summary>
    internal static ActionUsage Fan(float costMultiplier, float cooldownMultiplier, bool followUp, bool loaded, bool timedOnly, int attacks, float window)
        => new(ActionCastKind.PreparedAttack, "stamina", KnifeFanRules.Cost(followUp) * costMultiplier, loaded ? 0f : (float)(12d * cooldownMultiplier), 0f, 0f, window, timedOnly ? 0 : attacks);
    /// <summary>
    /// As with the fan, being loaded replaces the scaled 12 with 0. The cost comes from
    /// WeaponArtUseRules.StrikeCost with 24 and 6.
    /// </summary>
    internal static ActionUsage Reflection(float costMultiplier, float cooldownMultiplier, bool loaded, float window)
        => new(ActionCastKind.PreparedAttack, "stamina", WeaponArtUseRules.StrikeCost(24f, 6) * costMultiplier, loaded ? 0f : 12f * cooldownMultiplier,
            0f, 0f, window, 0);
}
