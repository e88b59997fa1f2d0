/*
 * Turns a humanoid's sword technique into visuals in two halves. TryPresent runs on the owning
 * client: it checks the actor and aim, plays a gesture for non-player actors, sends elemental
 * broadcasts and then one wave RPC. Show runs wherever that RPC arrives and chooses which effects
 * to build locally. Action ids outside the sword catalog go to SwordFamilyPresentation instead.
 * The RPC's slot carries the branch choice: TryPresent sends -2 for postures, -1 for rings and 1
 * for travelling waves, and Show routes slots of zero and above to the wave component and other
 * non-posture slots to area effects.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Techniques.Definitions;
using PRIRONOR.Weapons.Techniques.Rules;
using PRIRONOR.Weapons.Techniques.Runtime;
namespace PRIRONOR.Weapons.Presentation;

/// <summary>
/// Presents sword techniques for humanoids by broadcasting the matching wave
/// and elemental visuals, and shows them on each receiving client.
/// </summary>
internal sealed class SwordHumanoidPresentation : IHumanoidCombatPresentation
{
    /// <summary>
    /// Returns true once an RPC has been sent and false when nothing was sent, so the caller can
    /// tell whether anything was presented.
    /// </summary>
    public bool TryPresent(Humanoid actor, string actionId, Vector3 direction)
    {
        // Ids unknown to the sword catalog are passed to the family presenter, and its answer is
        // returned unchanged.
        if (!SwordTechniqueCatalog.TryGet(actionId, out SwordTechniqueDefinition _))
            return SwordFamilyPresentation.TryPresent(actor, actionId, direction);
        // Nothing is sent for a missing, dead or remotely owned actor, an id with no sword visual,
        // or a direction with a non-finite part or a squared length below 0.001.
        if (actor == null || actor.IsDead() || !actor.IsOwner() ||
            !SwordTechniqueCatalog.TryGet(actionId, out SwordTechniqueDefinition definition) ||
            !SwordVisualDefinition.Supports(actionId) ||
            !SwordPresentationRules.Finite(direction.x) ||
            !SwordPresentationRules.Finite(direction.y) ||
            !SwordPresentationRules.Finite(direction.z) ||
            direction.sqrMagnitude < 0.001f)
            return false;
        // From here on the direction has unit length, so offsets like direction * 0.5f are in
        // metres.
        direction.Normalize();
        // The extra weapon gesture is played only for non-player actors and never for postures.
        if (!(actor is Player) && !definition.IsPosture)
            HumanoidCombatPresentationRegistry.TryPlayWeaponGesture(actor);
        // Supersonic skips the elemental and wave paths. It sends its own RPC from 1 m up and 0.5
        // m ahead, using the definition's range.
        if (actionId == "supersonic")
        {
            SupersonicTechniqueRpc.Send(actor, actor.transform.position + Vector3.up + direction * 0.5f,
                direction, definition.Range, 0, true, 0f);
            return true;
        }
        // Elemental broadcasts go out before the wave RPC, and postures never send them.
        if (!definition.IsPosture) PresentElemental(actor, actionId, direction, definition.Range);
        // A wave starts 1.1 m up and 0.6 m ahead. For an actor at the origin aiming along +z, that
        // is (0, 1.1, 0.6). Postures use the actor's centre point instead.
        Vector3 position = actor.transform.position + Vector3.up * 1.1f + direction * 0.6f;
        if (definition.IsPosture) position = actor.GetCenterPoint();
        // Range, speed and width are raised to at least 1, 15 and 0.8. Because the range can never
        // reach zero, a receiver never reads this send as the zero-range message that clears a
        // slot.
        SwordWaveVfxRpc.Send(actor, definition.IsPosture ? -2 : (definition.IsRing ? -1 : 1), position, direction,
            Mathf.Max(1f, definition.Range), Mathf.Max(15f, definition.Speed), Mathf.Max(0.8f, definition.Width), actionId);
        return true;
    }

    private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> Equipment = AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightItem = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
    private static readonly List<Renderer> Renderers = new(4);

    /// <summary>
    /// Only four ids send elemental effects, and any other id leaves the switch without
    /// broadcasting. Swamp fist lands 1.5 m along the actor's facing with a fixed 4 in place of the
    /// range. Frozen tide and north wrath centre on the actor and use the technique range.
    /// </summary>
    private static void PresentElemental(Humanoid actor, string actionId, Vector3 direction, float range)
    {
        Vector3 origin = actor.transform.position;
        switch (actionId)
        {
            case "swamp_fist": ElementalTechniqueVfx.Broadcast(actor, 0, origin + actor.transform.forward * 1.5f, 4f, 4); return;
            case "frozen_tide": ElementalTechniqueVfx.Broadcast(actor, 2, origin, range, 4); return;
            case "north_wrath": ElementalTechniqueVfx.Broadcast(actor, 3, origin, range, 4); return;
            case "thunder_judgment":
            {
                // Bolts follow the ground-plane projection of the aim, so aiming up or down does
                // not tilt the line of strikes.
                Vector3 planar = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
                int count = TechniqueParityRules.LightningCount(range);
                SwordVisualSequence strikes = SwordVisualSequence.Create();
                // Bolt i of count fires at 0.12·i seconds and lands i/count of the range out. With
                // range 12 and count 4, bolts land 3, 6, 9 and 12 m away at 0.12 to 0.48 s.
                for (int index = 1; index <= count; index++)
                {
                    // The loop variable is shared by every closure, so each bolt copies its own
                    // index here.
                    int strike = index;
                    strikes.At(0.12f * index, () =>
                    {
                        // The callback runs later, so the actor is checked again. It may have
                        // died, been destroyed or lost ownership in the meantime.
                        if (actor == null || actor.IsDead() || !actor.IsOwner()) return;
                        // Points are measured from the actor's current position, so bolts follow a
                        // moving actor. Each point is then snapped to the solid height probed from
                        // 10 m above, and keeps its planned height when the probe fails or there
                        // is no zone system.
                        Vector3 point = actor.transform.position +
                            planar * (strike * range / count);
                        // Remote clients receive the same broadcast and the same
                        // positions, so each sees every bolt land.
                        if (ZoneSystem.instance != null &&
                            ZoneSystem.instance.GetSolidHeight(
                                point + Vector3.up * 10f, out float height, 20))
                            point.y = height;
                        ElementalTechniqueVfx.Broadcast(actor, 1, point, 2.5f, 4);
                    });
                }
                break;
            }
        }
    }

    /// <summary>
    /// Builds local effects from the RPC's values. It returns on headless instances, for a null
    /// actor and for unknown ids. The order of checks matters: posture by definition, then the
    /// golden light strike, then wind thrust on slot -2, then slots at zero or above, and last the
    /// area techniques.
    /// </summary>
    internal static void Show(Humanoid actor, int slot, string actionId, Vector3 position,
        Vector3 direction, float range, float speed, float width)
    {
        if (GUIManager.IsHeadless() || actor == null ||
            !SwordTechniqueCatalog.TryGet(actionId, out SwordTechniqueDefinition definition))
            return;
        if (definition.IsPosture)
        {
            // Posture colour comes from a visual definition built with width 1 and speed 24.
            // Without a definition, nothing is shown.
            SwordVisualDefinition posture = SwordVisualDefinition.For(actionId, 1f, 24f);
            if (posture != null) SwordPostureVisuals.Activate(position, direction, actionId, posture.Color);
            return;
        }
        if (actionId == "long_sword_light")
        {
            // The wide gold arc is the weapon's own trail, restyled for the strike.
            WeaponTrailGlow.Apply(actor, new Color(1f, 0.68f, 0.1f),
                1f, 0.9f, goldenLight: true);
            TechniqueAudio.Play(position);
            GameCamera.instance?.AddShake(actor.transform.position, 12f, 0.6f);
            return;
        }
        // On slot -2, wind thrust shows a trail and an air warp that follows the actor, rather
        // than a travelling wave.
        if (actionId == "wind_thrust" && slot == -2)
        {
            WindThrustTrail.Play(actor, position, direction);
            AirWarp.Follow(actor.transform, 0.45f, 1.3f, 0.7f, 1f, false);
            return;
        }
        if (slot >= 0)
        {
            // The per-actor wave component is added only when a wave starts. A clear message for
            // an actor that never showed a wave therefore does nothing.
            SwordWaveRemoteVisual wave = actor.GetComponent<SwordWaveRemoteVisual>();
            if (range == 0f) // A zero range clears the slot.
            {
                if (wave != null) wave.Finish(slot);
                return;
            }
            if (wave == null) wave = actor.gameObject.AddComponent<SwordWaveRemoteVisual>();
            // Air slash starts without the technique sound, while every other wave plays it.
            if (actionId != "air_slash") TechniqueAudio.Play(position);
            wave.Begin(slot, position, direction, range, speed, width, actionId);
            // Wind-style cuts add a distortion burst at the start and a second one that travels
            // the range at 8 m/s or more. The supersonic version is stronger.
            if (actionId == "air_slash" || actionId == "wind_thrust" || actionId == "supersonic")
            {
                AirWarp.Burst(position, direction, 2.5f, 0.35f, 60f, 0.9f);
                AirWarp.Travel(position, direction, range, Mathf.Max(8f, speed),
                    actionId == "supersonic" ? 1.6f : 1.2f, 0.9f);
            }
            if (actionId == "wind_thrust")
                SwordRingVisual.Thrust(position, direction, range,
                    SwordVisualDefinition.For(actionId, width, speed).Color);
            if (actionId == "spell_cut")
                SwordRingVisual.SpellCut(position, direction, range,
                    SwordTechniqueVfx.Violet);
            else if (actionId == "long_sword_light")
            {
                SwordRingVisual.Shockwave(actor.transform.position + Vector3.up * 1.1f +
                        actor.transform.forward * 0.8f, actor.transform.forward,
                    SwordTechniqueVfx.Gold, 2.2f);
                GameCamera.instance?.AddShake(actor.transform.position, 15f, 1.2f);
            }
            else if (actionId == "crescent_moon")
                GameCamera.instance?.AddShake(actor.transform.position, 15f, 0.5f);
            return;
        }
        // Area techniques centre on the actor's feet, not on the sent position.
        Vector3 center = actor.transform.position;
        // The ring's own water noise is not the same as its cast voice line.
        if (actionId != "river_cut") TechniqueAudio.Play(center + Vector3.up);
        SwordVisualDefinition visual = SwordVisualDefinition.For(actionId, width, speed);
        // With no visual definition nothing more is drawn, although the cast sound above has
        // already played.
        if (visual == null) return;
        if (actionId == "steel_storm")
        {
            SwordRingVisual.Storm(center + Vector3.up, visual.Color, range);
            AirWarp.Dome(center, range * 0.55f, 0.5f, 0.35f);
            TechniqueAudio.Burst(center + Vector3.up, TechniqueAudio.Air, 6, 0.55f);
            return;
        }
        if (actionId == "river_cut")
        {
            SwordRingVisual.RiverSlash(center, visual.Color, range);
            SwordWaterAudio.Play(center + Vector3.up);
            return;
        }
        if (actionId == "north_whirl")
        {
            SwordRingVisual.Launch(actor, visual, range, false, true);
            SwordRingVisual.Dome(center + Vector3.up * 1.1f, visual.Color, range,
                NorthWhirlSlashes.Rotation(actor.transform.forward), true);
            Color bright = Color.Lerp(visual.Color, Color.white, 0.25f);
            SwordWindTrails.Ball(center + Vector3.up * 1.1f, range * 0.85f,
                12, bright, 0.7f, 0.5f);
            AirWarp.Dome(center, range * 0.7f, 0.5f, 0.45f);
            TechniqueAudio.SlashBurst(actor, 6, 0.55f);
            return;
        }
        // These two get no ring here. Their visuals come from the elemental broadcasts that
        // TryPresent sent.
        if (actionId == "swamp_fist" || actionId == "frozen_tide") return;
        if (actionId == "current_dance")
        {
            SwordRingVisual.DanceWave(center + Vector3.up * 0.6f, actor.transform.forward,
                visual.Color, range);
            SwordWaterAudio.Play(center + Vector3.up);
            return;
        }
        // Every remaining id gets the default ring launch.
        SwordRingVisual.Launch(actor, visual, range);
    }

}
