/*
 * Feeds the effect registry and turns effect ids into display text. A Harmony postfix on
 * SEMan.Update passes each status-effect manager and the zdo argument to
 * ActorEffectRegistry.Publish after every update. ActorEffectText loads the translation files and
 * returns the localized message that ActorEffectBadgeView shows.
 */
using HarmonyLib;
using PRIRONOR.Foundation.Public.Presentation;

namespace PRIRONOR.Foundation.Presentation
{
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.Update))]
    internal static class ActorEffectSnapshotPatch
    {
        /// <summary>
        /// Harmony fills __instance with the patched SEMan and matches zdo by parameter name.
        /// </summary>
        private static void Postfix(SEMan __instance, ZDO zdo) => ActorEffectRegistry.Publish(__instance, zdo);
    }

    internal static class ActorEffectText
    {
        internal static void Load()
        {
            var localization = Jotunn.Managers.LocalizationManager.Instance.GetLocalization();
            string[] languages = { "English", "Spanish" };
            foreach (var language in languages)
            {
                // Each language's JSON is read from an embedded module resource; a language whose
                // resource is missing is skipped.
                using var json = ModuleResources.Open(
                    typeof(ActorEffectText).Assembly,
                    "Translations/" + language + ".json");
                if (json != null)
                {
                    using var reader = new System.IO.StreamReader(json);
                    localization.AddJsonFile(language, reader.ReadToEnd());
                }
            }
        }

        internal static string Message(string id)
        {
            var key = "$mtfoundation_effect_" + id;
            var text = Localization.instance != null ? Localization.instance.Localize(key) : key;
            // Returns empty when no translation exists, detected as Localize handing back the key
            // unchanged or a string starting with "[".
            return text != key && !text.StartsWith("[") ? text : string.Empty;
        }
    }
}
