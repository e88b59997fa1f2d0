/*
 * Builds stone-wall spells from the "stone_wall_4x2" prefab. Wall places three panel columns at
 * -60°, 0° and 60° around the caster's aim. Fortress places six columns in a closed ring.
 * StoneWall stacks floors of panels 2 units apart, and PlaceWall instantiates each panel, starts
 * its emergence visual, sets the creator and marks fortress panels. Both entry points check the
 * prefab and ward access first, so a failed check places nothing.
 */
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Spells;
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.WorldParity;

internal static partial class EarthWorldSpells
{
    internal static SpellOutcome Wall(Player p, MagicSpellDefinition s, MagicCastContext ctx)
    {
        if (MagicFx.Prefab("stone_wall_4x2") == null || !PrivateArea.CheckAccess(p.transform.position, 6f, true, false)) return SpellOutcome.Failed;
        var direction = MagicFx.AimDir(p); direction.y = 0f;
        // A straight-up or straight-down aim flattens to nearly zero, so the player's facing is
        // used instead.
        if (direction.sqrMagnitude < .001f) direction = p.transform.forward;
        var rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
        // Takes the lowest of all 15 ground samples across the three columns. All panels then
        // share one base, sunk 0.2 below that lowest point.
        float baseY = float.MaxValue;
        // Measure every future panel once; otherwise slopes leave buried panels.
        for (int side = -1; side <= 1; side++)
        {
            var sideRotation = rotation * Quaternion.Euler(0f, side * 60f, 0f);
            var sideOrigin = p.transform.position + sideRotation * Vector3.forward * 3.46f;
            for (int x = -2; x <= 2; x++) baseY = Mathf.Min(baseY, MagicFx.GroundY(sideOrigin + sideRotation * Vector3.right * x));
        }
        for (int side = -1; side <= 1; side++)
        {
            var sideRotation = rotation * Quaternion.Euler(0f, side * 60f, 0f);
            // A null fortress and side -1 mean these panels are not marked as shelter. The fixed
            // base is used because fill is false.
            StoneWall(p, p.transform.position + sideRotation * Vector3.forward * 3.46f, sideRotation,
                EarthSpellRules.Floors(ctx.SchoolRank, false), false, baseY - .2f, null, -1);
        }
        return SpellOutcome.Useful;
    }

    internal static SpellOutcome Fortress(Player p, MagicSpellDefinition s, MagicCastContext ctx)
    {
        if (MagicFx.Prefab("stone_wall_4x2") == null || !PrivateArea.CheckAccess(p.transform.position, 8f, true, false)) return SpellOutcome.Failed;
        var center = p.transform.position;
        for (int i = 0; i < 6; i++)
        {
            var rotation = Quaternion.Euler(0f, i * 360f / 6f, 0f);
            // Six walls at 60° steps, about 2·√3 units out, close the ring. Each wall measures its own
            // ground, so the 0 base is unused.
            StoneWall(p, center + rotation * Vector3.forward * 3.46f, rotation,
                EarthSpellRules.Floors(ctx.SchoolRank, true), true, 0f, center, i);
        }
        return SpellOutcome.Useful;
    }

    private static void StoneWall(Player player, Vector3 at, Quaternion rotation, int floors, bool fill, float fixedBase, Vector3? fortress, int side)
    {
        float highest = float.MinValue, lowest = float.MaxValue;
        for (int i = -2; i <= 2; i++)
        {
            float y = MagicFx.GroundY(at + rotation * Vector3.right * i);
            highest = Mathf.Max(highest, y); lowest = Mathf.Min(lowest, y);
        }
        // A filled wall starts 0.1 below its highest ground sample, so its top follows the high
        // side.
        float bottom = fill ? highest - .1f : fixedBase;
        var right = rotation * Vector3.right;
        for (int floor = 0; floor < floors; floor++)
        {
            var panel = new Vector3(at.x, bottom + floor * 2f, at.z);
            PlaceWall(player, at, rotation, panel.y, fortress, side);
            // The per-floor sound and larger particles play only when custom effects are enabled.
            // The side and final particles always play.
            if (MagicVfxSettings.CustomEffects)
            {
                if (floor == 0) { MagicFx.Visual("sfx_rock_destroyed", panel, 1f); MagicParticles.Earth(panel, 1.6f, 1.3f); }
                else MagicParticles.Earth(panel, 2f, .7f);
            }
        }
        MagicParticles.Earth(at - right * 1.8f, 1.2f, 1f);
        MagicParticles.Earth(at + right * 1.8f, 1.2f, 1f);
        // Filled walls extend downward, 2 units per panel, until the gap to the lowest ground is
        // at most 0.15, with at most 4 extra panels. For example, with highest ground at 5 and
        // lowest at 2, the bottom starts at 4.9 and the extensions go to 2.9 and then 0.9.
        for (int extension = 0; fill && extension < 4 && bottom - lowest > .15f; extension++)
        {
            bottom -= 2f;
            PlaceWall(player, at, rotation, bottom, fortress, side);
        }
        MagicParticles.Earth(at, 1.5f, fortress.HasValue ? 1f : 1.2f);
        MagicFx.Visual("vfx_RockDestroyed", at);
    }

    private static void PlaceWall(Player player, Vector3 at, Quaternion rotation, float y, Vector3? fortress, int side)
    {
        var prefab = MagicFx.Prefab("stone_wall_4x2");
        var wall = Object.Instantiate(prefab, new Vector3(at.x, y, at.z), rotation);
        WallEmergenceVisual.Begin(wall);
        var piece = wall.GetComponent<Piece>();
        // Records the casting player as the piece's creator.
        if (piece != null) piece.SetCreator(player.GetPlayerID(), default);
        // Fortress panels are tagged with the ring centre and their side index 0–5.
        if (fortress.HasValue) WorldFortressShelter.Mark(wall, fortress.Value, side);
    }
}
