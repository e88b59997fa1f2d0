/*
 * Implements earth spells. Ice Pillar raises a short-lived rock column at the aim point and
 * damages the area around it. Swamp and Toxic Swamp spawn a MudPulse host object. Sculpt
 * instantiates the hoe's "raise_v2" piece with its visuals hidden. Earthquake spawns an
 * EarthquakePulse host object. Each handler reports a SpellOutcome: Failed when placement, ward
 * access or a prefab lookup fails, Fired when the effect only starts and its result comes later,
 * and Useful when something has already taken effect. Both pulse classes rely on WorldSpellPulse
 * calling Pulse repeatedly and on its shared Hit, Characters, InRadius and Damage members.
 */
using System.Collections.Generic;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Net;
using PRIRONOR.Magic.Execution.Spells;
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.WorldParity;

internal static partial class EarthWorldSpells
{
    /// <summary>
    /// Spear is called only from here, with ice set, so its non-ice branches do not run from this
    /// file.
    /// </summary>
    internal static SpellOutcome IcePillar(Player p, MagicSpellDefinition s, MagicCastContext ctx) =>
        Spear(p, s, ctx, true);
    private static SpellOutcome Spear(Player p, MagicSpellDefinition s, MagicCastContext ctx, bool ice)
    {
        // Ice uses a height of 3, so the placement below centres the rock 1 unit above ground with
        // a 0.6 × 4 × 0.6 size and a last argument of 3 instead of 6.
        var target = MagicFx.AimPoint(p, 30f); float height = ice ? 3f : 2.6f;
        // If the rock cannot be created, the handler returns Failed before any effect plays or any
        // damage is dealt.
        if (WorldRock.Create(new Vector3(target.x, MagicFx.GroundY(target) + (height - 1) * .5f, target.z), new Vector3(ice ? .6f : .55f, height + 1f, ice ? .6f : .55f), true, ice ? 3f : 6f) == null)
            return SpellOutcome.Failed;
        MagicFx.Visual(ice ? "fx_DvergerMage_Ice_hit" : "vfx_RockHit", target, ice ? 2f : 1.2f);
        if (ice) MagicFx.Visual("vfx_ice_destroyed", target + Vector3.up * 1.5f, 2f);
        else MagicParticles.Earth(target, .8f, .8f);
        // DamageArea uses a 1.6 radius, and its result decides the outcome: zero or less gives
        // Fired (cast but nothing hit), anything above gives Useful. For ice, the fourth damage
        // slot gets 0.6 × Base(1) and the sixth gets 0.8 × Base(1).
        return MagicFx.DamageArea(
            p, ctx, target, 1.6f,
            MagicFx.Damage(ctx.Power, 0f, 0f, MagicPowerRules.Base(1) * (ice ? .6f : 1.2f), 0f, ice ? MagicPowerRules.Base(1) * .8f : 0f, 0f, 0f, 0f), ice ? 15f : 20f, ice ? 2.5f : 3f, s)
            <= 0 ? SpellOutcome.Fired : SpellOutcome.Useful;
    }

    internal static SpellOutcome Swamp(Player p, MagicSpellDefinition s, MagicCastContext ctx) => StartMud(p, s, ctx, false);
    internal static SpellOutcome ToxicSwamp(Player p, MagicSpellDefinition s, MagicCastContext ctx) => StartMud(p, s, ctx, true);
    /// <summary>
    /// Always returns Fired, because the mud only acts on later pulses.
    /// </summary>
    private static SpellOutcome StartMud(Player p, MagicSpellDefinition s, MagicCastContext ctx, bool toxic)
    {
        var target = MagicFx.AimPoint(p, 25f);
        var go = new GameObject("MT_Magic_Mud");
        var pulse = go.AddComponent<MudPulse>();
        pulse.Initialize(p, s, ctx, target, EarthSpellRules.MudSeconds(toxic), 1f, 0f);
        // Configure reads the pulse's Caster and Center, so it must run after Initialize, which
        // receives the player and target.
        pulse.Configure(toxic);
        // The visual uses the same radius and duration helpers as the pulse, so what players see
        // matches the area that is affected.
        WorldParityVisuals.Mud(target, EarthSpellRules.MudRadius(toxic), EarthSpellRules.MudSeconds(toxic), toxic);
        return SpellOutcome.Fired;
    }
}

internal sealed class MudPulse : WorldSpellPulse
{
    private bool _toxic;
    /// <summary>
    /// Counts pulses, not characters, so the toxic damage in Pulse lands on every third pulse.
    /// </summary>
    private int _tick;
    /// <summary>
    /// Handle returned by MudFireInteractionRpc.Add. It is kept together with the owner id so
    /// OnDisable can remove the same registration.
    /// </summary>
    private long _interaction;
    /// <summary>
    /// Captured once in Configure, so removal still has an id after the caster object is gone.
    /// </summary>
    private ZDOID _owner;

    internal void Configure(bool toxic)
    {
        _toxic = toxic; _owner = Caster.GetZDOID();
        _interaction = MudFireInteractionRpc.Add(Caster, Center, toxic);
    }

    protected override void OnDisable()
    {
        MudFireInteractionRpc.Remove(_owner, _interaction);
        base.OnDisable();
    }

    protected override void Pulse()
    {
        // One tar splash per pulse, placed at a random point within 60% of the mud radius.
        MagicFx.Visual("fx_blobtar_tarball_hit", Center + Random.insideUnitSphere * EarthSpellRules.MudRadius(_toxic) * .6f);
        foreach (var c in Characters)
            if (InRadius(c, EarthSpellRules.MudRadius(_toxic)))
            {
                // Useful is reported with whether the Tared status applied. The slow is then
                // applied every pulse regardless.
                Useful(WorldStatusEffects.Apply(c, "Tared"));
                MagicSlowStatusEffect.Apply(c, .6f, 4f);
                // The toxic check runs on ticks 0, 3, 6 and so on. Every character in range on
                // that pulse is hit in the same pass.
                if (_toxic && _tick % 3 == 0)
                {
                    // Hit is shared pulse state, so its damage is set again before each Damage
                    // call.
                    Hit.m_damage = MagicFx.Damage(Context.Power, EarthSpellRules.ToxicPoison);
                    Damage(c, Vector3.zero, false);
                }
            }
        _tick++;
    }
}

internal static partial class EarthWorldSpells
{
    /// <summary>
    /// Reaches at most 8 units and needs ward access within 2 units of the target point. Without
    /// that access it fails before anything is spawned.
    /// </summary>
    internal static SpellOutcome Sculpt(Player p, MagicSpellDefinition s, MagicCastContext ctx)
    {
        var target = MagicFx.AimPoint(p, 8f);
        if (!PrivateArea.CheckAccess(target, 2f, true, false))
            return SpellOutcome.Failed;
        var prefab = MagicFx.Prefab("raise_v2");
        // If the prefab lookup by name finds nothing, the code searches the hoe item's build-piece
        // list for a piece with the same name.
        if (prefab == null && ObjectDB.instance != null)
        {
            var tool = ObjectDB.instance.GetItemPrefab("Hoe");
            var item = tool != null ? tool.GetComponent<ItemDrop>() : null;
            var pieces = item != null ? item.m_itemData.m_shared.m_buildPieces : null;
            if (pieces != null)
                for (int i = 0; i < pieces.m_pieces.Count; i++)
                {
                    var piece = pieces.m_pieces[i];
                    if (piece != null && piece.name == "raise_v2") { prefab = piece; break; }
                }
        }
        if (prefab == null) return SpellOutcome.Failed;
        var visual = Object.Instantiate(prefab, target, Quaternion.identity);
        // All renderers are disabled and all particle systems are cleared, so the instance acts
        // without showing its own model or effects. The spell's own earth particles provide the
        // visuals instead.
        foreach (var r in visual.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        foreach (var ps in visual.GetComponentsInChildren<ParticleSystem>(true))
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        MagicParticles.Earth(target, .8f, .5f);
        return SpellOutcome.Useful;
    }

    internal static SpellOutcome Earthquake(Player p, MagicSpellDefinition s, MagicCastContext ctx)
    {
        var go = new GameObject("MT_Magic_Earthquake");
        // The quake is centred on where the caster stands at cast time and does not follow them
        // afterwards.
        go.AddComponent<EarthquakePulse>().Initialize(p, s, ctx, p.transform.position, 3f, .5f, 0f);
        return SpellOutcome.Fired;
    }
}

internal sealed class EarthquakePulse : WorldSpellPulse
{
    private int _wave;

    protected override void Pulse()
    {
        // Each wave widens the ring: 5, 10 and then 15 units.
        float radius = 5f * ++_wave;
        foreach (var c in Characters)
            if (InRadius(c, radius))
            {
                // Each wave deals a third of the cast power. A character caught by all three waves
                // therefore takes the full power in total.
                Hit.m_damage = MagicFx.Damage(Context.Power * (1f / 3f), EarthSpellRules.Quake);
                Hit.m_pushForce = EarthSpellRules.Quake.Push;
                Hit.m_staggerMultiplier = EarthSpellRules.Quake.Stagger;
                // Push points from the centre outward. A character standing exactly at the centre
                // gets a zero direction.
                Damage(c, (c.transform.position - Center).normalized, false);
                MagicSlowStatusEffect.Apply(c, .9f, 4f);
            }
        WorldParityVisuals.QuakeWave(Center, radius, _wave);
        // The ring gets 4, 7 and then 10 spikes. Each angle is jittered by up to half a step so
        // the spikes do not look evenly spaced.
        int spikes = 1 + _wave * 3;
        for (int i = 0; i < spikes; i++)
        {
            float angle = (i + Random.value * .5f) * Mathf.PI * 2f / spikes;
            var point = Center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
            MagicFx.Visual("fx_gdking_rootspawn", new Vector3(point.x, MagicFx.GroundY(point), point.z));
        }
        // The first wave shakes the camera at strength 1 and later waves at 0.5.
        if (GameCamera.instance != null) GameCamera.instance.AddShake(Center, 40f, _wave == 1 ? 1f : .5f, false);
        // Trees are affected only on the first wave.
        if (_wave == 1) WorldDestruction.NearestTrees(Caster, Center, 15f, 600f, 3);
        // The host object destroys itself after the third wave, which ends the quake.
        if (_wave >= 3) Destroy(gameObject);
    }
}
