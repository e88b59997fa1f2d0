// Stand-in for the hooks Jotunn sets into the game with Harmony: the mods' tokens inside the game's Localize, the
// custom prefabs found by ZNetScene after its Awake, and (InputManager) the mods' buttons read by ZInput.
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    internal static partial class Patches
    {
        private static bool _applied;

        internal static void Apply()
        {
            if (_applied) return;
            _applied = true;
            var harmony = new Harmony(Main.ModGuid);
            harmony.PatchAll(typeof(Patches).Assembly);
            InputManager.Patch(harmony);
        }

        [HarmonyPatch(typeof(Localization), nameof(Localization.Localize))]
        private static class LocalizePatch
        {
            private static void Postfix(ref string __result) => __result = LocalizationManager.Instance.ReplaceTokens(__result);
        }

        /// <summary>ZNetScene indexes its prefab list in Awake; a prefab registered later is found here.</summary>
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.GetPrefab), typeof(int))]
        private static class GetPrefabPatch
        {
            private static void Postfix(int __0, ref GameObject __result)
            {
                if (__result == null) __result = PrefabManager.Instance.FindRegistered(__0);
            }
        }
    }
}
