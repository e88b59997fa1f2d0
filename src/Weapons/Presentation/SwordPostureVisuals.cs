/*
 * Plays the activation signature of a stance. The action id picks one of four handlers, and each
 * handler pairs a spatial sound with effects from the passive and ring visual classes around the
 * chest position. Ids not in the table do nothing.
 */
using UnityEngine;
using System.Collections.Generic;

namespace PRIRONOR.Weapons.Presentation {
  // Signature of each stance at activation: a spray of blood, a wave of water
  // sweeping the player when the flow lands and bursts of fire and light.
  internal static class SwordPostureVisuals {
    /// <summary>
    /// Keys match only as written, so any other action id, including one that differs only in case,
    /// is ignored by Activate.
    /// </summary>
    private static readonly Dictionary<string, System.Action<Vector3, Vector3, Color>> Signals =
      new Dictionary<string, System.Action<Vector3, Vector3, Color>> {
        { "bleeding_edge", Blood },
        { "flow", Water },
        { "last_stand", Fury },
        { "true_strike", Precision }
      };

    public static void Activate(Vector3 chest, Vector3 direction, string actionId, Color color) {
      if (Signals.TryGetValue(actionId, out var visual)) visual(chest, direction, color);
    }

    private static void Blood(Vector3 position, Vector3 direction, Color color) {
      SwordSourceAudio.Play(position, "aire", 1, 0f);
      SwordPassiveVisuals.Cut(position + direction * 0.7f, direction, color);
      if (SwordPresentationConfig.SlashEffects)
        SwordRingVisual.Dome(position, color, 1.2f, -1f, false);
    }

    private static void Water(Vector3 position, Vector3 direction, Color color) {
      SwordSourceAudio.Play(position, "aire", 3, 0.3f);
      SwordPassiveVisuals.Current(position, direction, color);
      // Radial gust over the character when the flow lands.
      SwordWindTrails.Spin(position, 1.4f, 8, -1f, color, 3f, 1f);
    }

    private static void Fury(Vector3 position, Vector3 direction, Color color) {
      SwordSourceAudio.Play(position, "fuego", 1, 0f);
      // One metre below the chest stands for the feet. Flames then lifts the start by 0.3 m, so
      // the flames begin 0.7 m under the chest.
      SwordPassiveVisuals.Flames(position - Vector3.up, color, 24);
      if (SwordPresentationConfig.SlashEffects)
        SwordRingVisual.Dome(position, color, 1.5f, -1f, false);
    }

    private static void Precision(Vector3 position, Vector3 direction, Color color) {
      PRIRONOR.Weapons.Techniques.Runtime.TechniqueAudio.Play(position, 1);
      // The stance colour is ignored here: the flash is always white and sits half a metre ahead
      // along the direction.
      SwordPassiveVisuals.Flash(position + direction * 0.5f, Color.white);
    }
  }
}
