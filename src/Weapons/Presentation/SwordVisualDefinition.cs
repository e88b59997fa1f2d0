/*
 * Holds a fixed, case-sensitive table of visual parameters for sword techniques, keyed by
 * technique id. Each entry has a kind, a color, an arc, a width and a speed. Supports reports
 * whether an id has an entry, and For builds a new definition from that entry with the caller's
 * width and speed in place of the stored ones. All fields are readonly and the table is private,
 * so callers cannot alter the shared entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    /// <summary>
    /// Several table entries share Other; the remaining kinds each have their own entry.
    /// </summary>
    internal enum SwordVisualKind
    {
        None, Supersonic, Other, AirSlash, CrescentMoon, LongSwordLight,
        RiverCut, CurrentDance, WorldParting
    }

    internal sealed class SwordVisualDefinition
    {
        /// <summary>
        /// Ordinal comparison makes the keys case-sensitive and independent of culture. Several
        /// keys share one color; supersonic, wind_thrust and air_slash all use (0.45, 0.85, 1).
        /// </summary>
        private static readonly Dictionary<string, SwordVisualDefinition> Definitions =
           new Dictionary<string, SwordVisualDefinition>(StringComparer.Ordinal)
           {
               { "supersonic", new SwordVisualDefinition(
                   "supersonic", SwordVisualKind.Supersonic,
                   new Color(0.45f, 0.85f, 1f), 110f, 1.2f, 85f) },
               { "wind_thrust", new SwordVisualDefinition(
                   "wind_thrust", SwordVisualKind.Other,
                   new Color(0.45f, 0.85f, 1f), 25f, 0.7f, 45f) },
               { "thunder_judgment", new SwordVisualDefinition(
                   "thunder_judgment", SwordVisualKind.Other,
                   new Color(0.4f, 0.7f, 1f), 120f, 1.6f, 50f) },
               { "swamp_fist", new SwordVisualDefinition(
                   "swamp_fist", SwordVisualKind.Other,
                   new Color(0.55f, 0.75f, 0.2f), 300f, 1f, 24f) },
               { "frozen_tide", new SwordVisualDefinition(
                   "frozen_tide", SwordVisualKind.Other,
                   new Color(0.7f, 0.9f, 1f), 300f, 1f, 24f) },
               { "north_wrath", new SwordVisualDefinition(
                   "north_wrath", SwordVisualKind.Other,
                   new Color(0.3f, 0.9f, 0.4f), 300f, 1f, 24f) },
               { "bleeding_edge", new SwordVisualDefinition(
                   "bleeding_edge", SwordVisualKind.Other,
                   new Color(0.85f, 0.08f, 0.15f), 0f, 1f, 24f) },
               { "flow", new SwordVisualDefinition(
                   "flow", SwordVisualKind.Other,
                   new Color(0.25f, 0.55f, 1f), 0f, 1f, 24f) },
               { "last_stand", new SwordVisualDefinition(
                   "last_stand", SwordVisualKind.Other,
                   new Color(1f, 0.48f, 0.1f), 0f, 1f, 24f) },
               { "true_strike", new SwordVisualDefinition(
                   "true_strike", SwordVisualKind.Other,
                   new Color(0.9f, 0.95f, 1f), 0f, 1f, 24f) },
               { "air_slash", new SwordVisualDefinition(
                   "air_slash", SwordVisualKind.AirSlash,
                   new Color(0.45f, 0.85f, 1f), 130f, 1.6f, 24f) },
               { "crescent_moon", new SwordVisualDefinition(
                   "crescent_moon", SwordVisualKind.CrescentMoon,
                   new Color(0.6f, 0.75f, 1f), 170f, 4.2f, 18f) },
               { "long_sword_light", new SwordVisualDefinition(
                   "long_sword_light", SwordVisualKind.LongSwordLight,
                   new Color(1f, 0.86f, 0.45f), 90f, 1f, 160f) },
               { "spell_cut", new SwordVisualDefinition(
                   "spell_cut", SwordVisualKind.Other,
                   new Color(0.8f, 0.7f, 1f), 120f, 1.4f, 60f) },
               { "north_whirl", new SwordVisualDefinition(
                   "north_whirl", SwordVisualKind.Other,
                   new Color(0.7f, 1f, 0.85f), 300f, 1f, 24f) },
               { "steel_storm", new SwordVisualDefinition(
                   "steel_storm", SwordVisualKind.Other,
                   new Color(0.35f, 0.6f, 1f), 300f, 1f, 24f) },
               { "river_cut", new SwordVisualDefinition(
                   "river_cut", SwordVisualKind.RiverCut,
                   new Color(0.03f, 0.38f, 1f), 300f, 1f, 24f) },
               { "current_dance", new SwordVisualDefinition(
                   "current_dance", SwordVisualKind.CurrentDance,
                   new Color(0.12f, 0.86f, 0.78f), 300f, 1f, 24f) }
           };

        /// <summary>
        /// Key repeats the table key, and Id holds the entry's SwordVisualKind.
        /// </summary>
        internal readonly string Key;
        internal readonly SwordVisualKind Id;
        internal readonly Color Color;
        internal readonly float Arc;
        internal readonly float Width;
        internal readonly float Speed;

        /// <summary>
        /// Plain assignment with no range checks; an arc of 0 or 300 is stored as given.
        /// </summary>
        internal SwordVisualDefinition(string key, SwordVisualKind id,
            Color color, float arc, float width, float speed)
        {
            Key = key; Id = id; Color = color; Arc = arc;
            Width = width; Speed = speed;
        }

        /// <summary>
        /// Returns false for null, so a caller can test any id this way before calling For.
        /// </summary>
        internal static bool Supports(string id)
        {
            return id != null && Definitions.ContainsKey(id);
        }

        /// <summary>
        /// Returns null for an unknown id. Key, kind and arc come from the table, while width and
        /// speed come from the arguments. For example, For("air_slash", 2f, 30f) yields color
        /// (0.45, 0.85, 1), arc 130, width 2 and speed 30. Each call allocates a new instance.
        /// </summary>
        internal static SwordVisualDefinition For(string id, float width, float speed)
       {
           SwordVisualDefinition definition;
           if (!Definitions.TryGetValue(id, out definition))
           {
               return null;
           }
           var color = definition.Color;
           // Crescent moon ignores its stored color: it uses (0.72, 0.88, 1) at night and (1,
           // 0.86, 0.55) otherwise, including when EnvMan does not exist yet.
           if (definition.Id == SwordVisualKind.CrescentMoon)
           {
               color = EnvMan.instance != null && EnvMan.IsNight()
                   ? new Color(0.72f, 0.88f, 1f) : new Color(1f, 0.86f, 0.55f);
           }
           return new SwordVisualDefinition(
               definition.Key, definition.Id, color, definition.Arc, width, speed);
       }
    }
}
