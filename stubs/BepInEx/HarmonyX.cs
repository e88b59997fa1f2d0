// Stand-in for what the loader's Harmony build (HarmonyX, shipped with BepInEx) does unlike Lib.Harmony: UnpatchSelf,
// and a class processor that leaves a class with no Harmony attribute alone instead of running its Prepare method.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace HarmonyLib
{
    public static partial class HarmonyXExtensions
    {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);

        private static bool s_applied;

        /// <summary>Called by the chainloader before any plugin starts.</summary>
        internal static void Apply()
        {
            if (s_applied) return;
            s_applied = true;
            new Harmony("BepInEx.HarmonyX").Patch(
                AccessTools.Method(typeof(PatchClassProcessor), nameof(PatchClassProcessor.Patch)),
                prefix: new HarmonyMethod(typeof(HarmonyXExtensions), nameof(SkipUnannotated)));
        }

        private static bool SkipUnannotated(Type ___containerType, ref List<MethodInfo> __result)
        {
            if (___containerType == null || Annotated(___containerType)) return true;
            __result = new List<MethodInfo>();
            return false;
        }

        private static bool Annotated(Type type) =>
            type.IsDefined(typeof(HarmonyAttribute), true) ||
            type.GetMethods(AccessTools.all).Any(m => m.IsDefined(typeof(HarmonyAttribute), true));
    }
}
