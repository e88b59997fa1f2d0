/*
 * Projects an axe action's displayed usage, meaning its stamina cost, cooldown, duration, windup
 * and attack count, from the player's axe talent modifiers. Each action family has its own branch.
 * The cleave uses its fixed base values and the runtime's charge count. Charged arts use
 * StrikeCost, no cooldown, and the prepared-attack window. Breach reads the tactical catalog, and
 * the remaining ids read the mastery art catalog. Cast kind, icon, cast time, blocking and tick
 * interval are copied from the incoming usage. AxeEchoForm is the axe echo strike, which applies
 * bleed.
 */
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.Techniques.Rules;
using PRIRONOR.Weapons.WeaponArts;
using static Skills;
using UnityEngine;

namespace PRIRONOR.Weapons.Axes;

internal static class AxePowerUsage
{
    internal const string Breach = "axe_breach";
    internal static bool Supports(string id) => id == AxeCleaveRuntime.ActionId || ChargedArtRules.Axe(id) ||
        id == "axe_splitter" || id == "axe_bloodchain" || id == "axe_fury" || id == Breach;
    internal static bool TryProject(string id, ActionUsage usage, SwordPlayerSession session, out ActionUsage projected)
    {
        projected = null;
        // Returns false with projected left null for null usage, a missing player or an
        // unsupported id.
        if (usage == null || session?.Player == null || !Supports(id)) return false;
        var modifiers = WeaponTalentProvider.Instance.For(session.Player, WeaponTalents.Index(SkillType.Axes));
        float cost, cooldown;
        var duration = 0f;
        var windup = usage.PreparationSeconds;
        var attacks = usage.Attacks;
        // These are the same base values as AxeCleaveRuntime: 20 stamina and 8 s, scaled by the
        // talent modifiers.
        if (id == AxeCleaveRuntime.ActionId) { cost = 20f * modifiers.Cost; cooldown = (float)(8d * modifiers.Cooldown); attacks = session.AxeCleave.Maximum; }
        else if (ChargedArtRules.Axe(id)) { cost = StrikeCost(id) * modifiers.Cost; cooldown = 0f; attacks = session.PreparedWeaponAttacks.Maximum(id);
            windup = session.PreparedWeaponAttacks.Window(id); }
        else if (id == Breach) { var tactical = Tactical.TacticalArtCatalog.Find(id); cost = tactical.Cost * modifiers.Cost;
            cooldown = tactical.Cooldown * modifiers.Cooldown; duration = tactical.Duration * modifiers.Duration; }
        else { var art = MasteryArts.MasteryArtCatalog.Find(id); cost = art.Stamina * modifiers.Cost; duration = art.Duration * modifiers.Duration;
            cooldown = (float)WeaponArtUseRules.Recovery(art.Recovery, art.Cooldown, modifiers.Cooldown, duration); }
        projected = new(usage.CastKind, usage.ResourceIconId, cost, cooldown, usage.CastSeconds,
            duration, windup, attacks, usage.Blocks, usage.TickIntervalSeconds);
        return true;
    }
    /// <summary>
    /// Three ids have fixed costs. Every other id falls through to the echo catalog.
    /// </summary>
    internal static float StrikeCost(string id) => id switch
    {
        "axe_whirl" => 28f,
        AxeThirstRules.ActionId => AxeThirstRules.StaminaCost,
        "axe_boomerang" => 26f,
        _ => EchoArtCatalog.StrikeCost(EchoArtCatalog.Find(id))
    };
}

internal sealed class AxeEchoForm : WeaponArts.EchoForm
{
    internal AxeEchoForm() : base(false) { }
    protected override bool ShowsWhenSilent => true;
    /// <summary>
    /// The pulse count is the larger of the execution's pulses and the definition's pulses.
    /// </summary>
    protected override int PulseCount(WeaponArts.WeaponArtExecution e) => Mathf.Max(e.Pulses, e.Def.Pulses);
    protected override Vector3 Aim(WeaponArts.WeaponArtExecution e)
    {
        // Aim follows the flattened look direction. A near-zero look vector falls back to the
        // execution's forward.
        var look = e.Player.GetLookDir(); return look.sqrMagnitude <= 0.0001f ? e.Forward :
            WeaponArts.WeaponArtExecution.Flat(look, e.Forward);
    }
    protected override void Strike(WeaponArts.WeaponArtExecution e, Character target, Vector3 center, Vector3 direction) =>
        e.HitWith(target, center, direction, 1f, false,
            Techniques.AirSlash.RendingEffect.Hash, AxeArtRules.BleedLevel(e.Damage.GetTotalPhysicalDamage()));
    protected override void Show(WeaponArts.WeaponArtDefinition d, Vector3 start, Vector3 end, int pulse) =>
        Presentation.AxeArtFx.ResonantEcho(start, end, pulse);
}
