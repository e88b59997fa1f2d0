/*
 * Keeps each custom model's hand pose and size as BepInEx config entries in the Grip section.
 * Entries are bound the first time a prefab id is queried and cached, so each key is bound once.
 * Init must supply the ConfigFile first; until then every query returns the built-in default and
 * binds nothing. Apply writes the rotation, offset and scale onto the held model node and the
 * scale onto the ground node.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace PRIRONOR.Magic.Equipment
{
    internal static class MagicGrip
    {
        public const string ModelNodeName = "MT_Modelo";
        public const string GroundNodeName = "MT_ModeloSuelo";
        /// <summary>
        /// Used as the bound default and as the size returned before Init.
        /// </summary>
        private const float DefaultScale = 0.7f;
        private static readonly Vector3 DefaultRotation = new Vector3(90f, 0f, 0f);

        private static readonly Dictionary<string, ConfigEntry<Vector3>> Rotations =
            new Dictionary<string, ConfigEntry<Vector3>>();
        private static readonly Dictionary<string, ConfigEntry<Vector3>> Offsets =
            new Dictionary<string, ConfigEntry<Vector3>>();
        private static readonly Dictionary<string, ConfigEntry<float>> Scales =
            new Dictionary<string, ConfigEntry<float>>();

        private static ConfigFile _config;

        public static void Init(ConfigFile config)
        {
            _config = config;
        }

        public static Vector3 Rotation(string prefab)
        {
            return Vector(Rotations, prefab, "Rotation", DefaultRotation,
                "Model rotation in hand (degrees X, Y, Z).");
        }

        public static Vector3 Offset(string prefab)
        {
            return Vector(Offsets, prefab, "Position", Vector3.zero,
                "Model offset in hand (meters X, Y, Z).");
        }

        public static float Scale(string prefab)
        {
            if (_config == null) { return DefaultScale; }
            ConfigEntry<float> entry;
            if (!Scales.TryGetValue(prefab, out entry))
            {
                entry = _config.Bind("Grip", prefab + ".Scale", DefaultScale, "Model size (1 = original).");
                Scales[prefab] = entry;
            }
            // The value is clamped on read, so a config value of 10 yields 3 and 0 yields 0.2,
            // while the file keeps what was written.
            return Mathf.Clamp(entry.Value, 0.2f, 3f);
        }

        public static void Apply(GameObject prefab, string prefabId)
        {
            // The held model is expected under the attach child. If either node is missing the
            // pose is skipped, but the ground node is still scaled.
            var attach = prefab.transform.Find("attach");
            var model = attach != null ? attach.Find(ModelNodeName) : null;
            float scale = Scale(prefabId);
            if (model != null)
            {
                model.localRotation = Quaternion.Euler(Rotation(prefabId));
                model.localPosition = Offset(prefabId);
                model.localScale = Vector3.one * scale;
            }
            // The ground node is searched only directly under the prefab root, and it gets scale
            // but no rotation or offset.
            var ground = prefab.transform.Find(GroundNodeName);
            if (ground != null) { ground.localScale = Vector3.one * scale; }
        }

        private static Vector3 Vector(Dictionary<string, ConfigEntry<Vector3>> map, string prefab,
            string kind, Vector3 fallback, string description)
        {
            if (_config == null) { return fallback; }
            ConfigEntry<Vector3> entry;
            // Keys take the form prefab.kind, such as MT_BastonAdepto.Rotation. The fallback
            // becomes the bound default, so a new file starts at 90, 0, 0 for rotation and at zero
            // offset.
            if (!map.TryGetValue(prefab, out entry))
            {
                entry = _config.Bind("Grip", prefab + "." + kind, fallback, description);
                map[prefab] = entry;
            }
            return entry.Value;
        }
    }
}
