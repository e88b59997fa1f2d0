/*
 * Derives a band name deterministically from a group id, so the same id with the same pools always
 * yields the same name. Compose hashes the id twice with Mix. A third hash sends roughly one id in
 * WholeOneIn to the whole-name pool; otherwise the two hashes index heads and tails separately.
 * Name supplies the translated pools, and Variety counts how many names a pool set can produce.
 */
namespace PRIRONOR.Companions.World
{
// O nome do bando nasce do próprio id: nada é guardado.
    internal static class AdventurerGroupNames
    {
        // 1 em cada 5 ganha o nome fixo: variedade sem esconder o padrão.
        public const uint WholeOneIn = 5;

        /// <summary>
        /// Names are chosen by index, so reordering or resizing these arrays renames existing
        /// groups.
        /// </summary>
        internal static readonly string[] FallbackHeads = { "Hermandad", "Compañía", "Banda", "Orden", "Guardia",
                                                             "Legión", "Estirpe", "Partida", "Escuadra", "Hueste" };
        internal static readonly string[] FallbackTails = { "del Cuervo", "de Hierro", "del Alba", "de la Escarcha",
                                                            "del Pantano", "del Roble", "de Ceniza", "del Norte",
                                                            "de la Niebla", "del Trueno", "del Jabalí Negro",
                                                            "de Plata" };
        internal static readonly string[] FallbackWhole = { "Flecha Contraria", "Colmillos del Lobo Gris",
                                                            "Hijos de Ymir", "Lobos de Fenrir" };

        public static string Name(int groupId)
        {
            return Compose(groupId, TranslatedGroupNamePools.Instance);
        }

        public static string Compose(int groupId, IGroupNamePools pools)
        {
            // Id 0 means no group and yields an empty string, as do missing or empty heads or
            // tails.
            if (groupId == 0 || pools == null) return "";
            var heads = pools.Heads;
            var tails = pools.Tails;
            if (heads == null || heads.Length == 0 || tails == null || tails.Length == 0) return "";
            var h = Mix((uint)groupId);
            // The tail index comes from a second hash derived from h, so it still depends only on
            // the id.
            var h2 = Mix(h ^ 0x9E3779B9u);
            var whole = pools.Whole;
            // The whole-name case is chosen only when that pool is non-empty and the third hash is
            // divisible by WholeOneIn.
            if (whole != null && whole.Length > 0 && Mix(h2 ^ 0x85EBCA6Bu) % WholeOneIn == 0)
                return whole[(int)((h ^ h2) % (uint)whole.Length)];
            // Example with the built-in pools: h % 10 == 3 and h2 % 12 == 0 give "Orden del
            // Cuervo".
            return heads[(int)(h % (uint)heads.Length)] + " " + tails[(int)(h2 % (uint)tails.Length)];
        }

        public static int Variety(IGroupNamePools pools)
        {
            // With the built-in pools this gives 10 * 12 + 4 = 124. A missing whole pool adds 0,
            // and missing heads or tails make the result 0.
            return pools?.Heads != null && pools.Tails != null
                ? pools.Heads.Length * pools.Tails.Length + (pools.Whole?.Length ?? 0)
                : 0;
        }

        // Mistura de bits: ids vizinhos caem em nomes distintos.
        private static uint Mix(uint h)
        {
            h ^= h >> 16; h *= 0x7FEB352Du; h ^= h >> 15; h *= 0x846CA68Bu; h ^= h >> 16;
            return h;
        }
    }
}
