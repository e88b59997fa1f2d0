/*
 * Pool source for AdventurerGroupNames.Name. Every property read queries the translations again,
 * so names follow the loaded language, and a changed list changes which name an id maps to.
 */
namespace PRIRONOR.Companions.World
{
    // Nomes de grupo traduzidos; cai nos vetores embutidos quando a lista traduzida está vazia.
    internal sealed class TranslatedGroupNamePools : IGroupNamePools
    {
        /// <summary>
        /// Single shared instance with no state of its own.
        /// </summary>
        internal static readonly TranslatedGroupNamePools Instance = new TranslatedGroupNamePools();

        public string[] Heads
        {
            get { return Pick(Localization.Tr.GetList("grp_head"), AdventurerGroupNames.FallbackHeads); }
        }

        public string[] Tails
        {
            get { return Pick(Localization.Tr.GetList("grp_tail"), AdventurerGroupNames.FallbackTails); }
        }

        public string[] Whole
        {
            get { return Pick(Localization.Tr.GetList("grp_whole"), AdventurerGroupNames.FallbackWhole); }
        }

        private static string[] Pick(string[] list, string[] fallback)
        {
            // A null translated list is treated the same as an empty one.
            return list == null || list.Length == 0 ? fallback : list;
        }
    }
}
