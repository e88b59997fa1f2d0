using System.IO;
using System.Reflection;
using System.Text;
using Jotunn.Entities;
using Jotunn.Managers;

namespace PRIRONOR.ArmorMk.Localization
{
    internal static class Tr
    {
        private static CustomLocalization _catalog;

        internal static void Load()
        {
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            _catalog = localization;
            Assembly assembly = typeof(Tr).Assembly;
            Add(localization, assembly, "English");
            Add(localization, assembly, "Spanish");
        }

        /// <summary>
        /// The "$mtarmormk_" prefix is the one the action and journal descriptors name directly.
        /// </summary>
        internal static string Token(string key) { return "$mtarmormk_" + key; }

        /// <summary>
        /// A missing translation, or one that comes back as the token itself, gives the raw key.
        /// </summary>
        internal static string Get(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return string.Empty;
            string translated = _catalog?.TryTranslate(Token(key));
            return string.IsNullOrEmpty(translated) || translated == Token(key) ? key : translated;
        }

        /// <summary>
        /// A language with no embedded resource is skipped quietly.
        /// </summary>
        private static void Add(CustomLocalization localization, Assembly assembly, string language)
        {
            using (Stream stream = ModuleResources.Open(assembly, "Translations/" + language + ".json"))
            {
                if (stream == null) return;
                using (StreamReader file = new StreamReader(stream, Encoding.UTF8))
                    localization.AddJsonFile(language, file.ReadToEnd());
            }
        }
    }
}
