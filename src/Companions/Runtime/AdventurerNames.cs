/*
 * Produces repeatable names, nicknames and titles for adventurers from an integer seed. Each
 * choice runs the seed, xored with its own constant, through Mix and takes the result modulo a
 * list length, so a given seed and rank always yield the same gender, first name and surname.
 * FullName joins FirstName and Surname. GetNickname picks a head and a tail from the lists
 * returned by Tr, or from built-in fallbacks, and GenerateTitle combines the full name with that
 * nickname. Rank raises the odds of getting a surname, shifts which surname pool is used, and
 * switches nicknames between the comical and legendary pools.
 */
using System.Collections.Generic;
using PRIRONOR.Companions.Backpack;
using PRIRONOR.Companions.Localization;

namespace PRIRONOR.Companions.Runtime
{
    internal static class AdventurerNames
    {
        /// <summary>
        /// Rank at which GetNickname stops rolling for comical nicknames and starts rolling for
        /// legendary ones.
        /// </summary>
        private const int LegendaryMinRank = 5;
        /// <summary>
        /// Percent out of 100, compared against the same nickname roll as ComicalChancePercent.
        /// </summary>
        private const uint LegendaryChancePercent = 50;
        private const uint ComicalChancePercent = 30;

        private static readonly string[] _maleNames = {
            "Jack", "Alden", "Brog", "Eldrin", "Grim", "Theron", "Kael", "Rorik", "Vaughn", "Bran",
            "Doran", "Garrick", "Soren", "Torvald", "Cedric", "Finn", "Roland", "Balian", "Hakon", "Leif",
            "Vali", "Tybalt", "Bjorn", "Jarek", "Corin", "Wulf", "Halvar", "Einar", "Magnus", "Dag",
            "Stian", "Ragnar", "Gunnar", "Torin", "Alvar", "Boris", "Darius", "Goran", "Marek", "Viggo",
            "Arne", "Ivar", "Sten", "Asger", "Balder", "Birger", "Eirik", "Frode", "Geir", "Gudmund",
            "Harald", "Hjalmar", "Ingvar", "Kjell", "Knut", "Olaf", "Orvar", "Roar", "Sigurd", "Skarde",
            "Snorri", "Sven", "Tormod", "Trygve", "Ulf", "Vidar", "Yngvar", "Alrik", "Bram", "Draven",
            "Falk", "Gorm", "Hemming", "Torstein"
        };
        private static readonly string[] _femaleNames = {
            "Astrid", "Freya", "Hilda", "Sigrid", "Brynhild", "Therese", "Kari", "Yvaine", "Oda", "Runa",
            "Edda", "Liv", "Rowan", "Alva", "Bodil", "Dagny", "Eira", "Estrid", "Frida", "Groa",
            "Gudrun", "Gunnhild", "Hrevna", "Idun", "Inga", "Ingrid", "Jorunn", "Kara", "Lagertha", "Nanna",
            "Ragnhild", "Svala", "Signe", "Solveig", "Thora", "Thyra", "Ylva", "Freydis", "Revna", "Asta"
        };

        /// <summary>
        /// Surname checks this list first: ranks 4 and up take a name from it 35% of the time,
        /// lower ranks 20%.
        /// </summary>
        private static readonly string[] _mushokuSurnames = {
            "Greyrat", "Boreas Greyrat", "Notos Greyrat", "Euros Greyrat", "Zephyrus Greyrat", "Latreia",
            "Dedoldia", "Adoldia", "Heckler", "Farion", "Shari", "Starwind", "Britz", "Rybak"
        };

        private static readonly string[] _vikingSurnames = {
            "Lindqvist", "Lundgren", "Bergstrom", "Nystrom", "Holmgren", "Dahl", "Vestergaard", "Solberg",
            "Skarsgard", "Korsgaard", "Norberg", "Forsberg", "Lindholm", "Soderberg", "Blomqvist", "Cronholm",
            "Ironhelm", "Frostweaver", "Stormborn", "Wolfblood", "Ravenshield", "Oakenshield", "Bloodaxe", "Grimjaw", "Snowstrider", "Icevein",
            "Winterburn", "Stoneshield", "Blackthorn", "Ashbringer", "Silvermane", "Crowfoot", "Shieldbreaker", "Skysplitter", "Bearclaw", "Ironfist",
            "Wolfsbane", "Deepwood", "Highwind", "Darkwater", "Frostwalker", "Steelheart", "Windrunner", "Drakesbane", "Runecarver", "Strongarm",
            "Greymane", "Boulderfall", "Coldhearth", "Longstride", "Starfall", "Oathkeeper", "Thornblade", "Wildheart"
        };

        /// <summary>
        /// Join combines a root and an ending into an invented first name whenever FirstName does
        /// not pick a ready-made name.
        /// </summary>
        private static readonly string[] _maleRoots = {
            "Ar", "Bal", "Bjar", "Brand", "Dag", "Ein", "Eir", "Frey", "Gun", "Hal",
            "Har", "Hrod", "Ing", "Jor", "Kol", "Leif", "Ol", "Ragn", "Rol", "Sig",
            "Skal", "Stein", "Sval", "Thor", "Tor", "Ulf", "Val", "Vig", "Yng", "Grim",
        };
        private static readonly string[] _maleEndings = {
            "ald", "ar", "arr", "bjorn", "brand", "dor", "fast", "geir", "grim", "hald",
            "mund", "olf", "orm", "rik", "stein", "ulf", "vald", "var", "vid", "wulf",
        };
        private static readonly string[] _femaleRoots = {
            "Al", "As", "Bryn", "Dag", "Eir", "Est", "Frey", "Gud", "Gunn", "Hel",
            "Hild", "Ing", "Jor", "Kar", "Liv", "Ragn", "Ran", "Sig", "Sol", "Sva",
            "Thor", "Thy", "Ulf", "Vig", "Yr", "Ast",
        };
        private static readonly string[] _femaleEndings = {
            "a", "dis", "dora", "frid", "gerd", "hild", "ja", "laug", "lind", "run",
            "rid", "unn", "veig", "vor", "wyn", "ny", "borg", "eid",
        };

        /// <summary>
        /// Surname style 0 glues one entry from each of these two arrays together, e.g. Iron + helm
        /// gives Ironhelm.
        /// </summary>
        private static readonly string[] _surnameFirsts = {
            "Iron", "Frost", "Storm", "Raven", "Wolf", "Oak", "Stone", "Snow", "Ash", "Silver",
            "Grey", "Thorn", "Bear", "Deep", "High", "Dark", "Long", "Star", "Wild", "Cold",
            "Blood", "Black", "Red", "Gold", "Elk", "Fjord", "Ember", "Rune", "Hawk", "Salt",
        };
        private static readonly string[] _surnameSeconds = {
            "helm", "shield", "blade", "born", "mane", "hand", "fist", "heart", "wood", "water",
            "fall", "strider", "walker", "forge", "bane", "brand", "horn", "crest", "ward", "song",
            "field", "stone", "river", "hollow", "axe", "hammer", "wing", "tooth", "vale", "hearth",
        };
        /// <summary>
        /// The static constructor fills the two patronymic arrays from these roots, so all three
        /// arrays line up index for index.
        /// </summary>
        private static readonly string[] _patronymicRoots = {
            "Ulf", "Bjorn", "Ragnar", "Gunnar", "Einar", "Hakon",
            "Ivar", "Torvald", "Harald", "Sigurd", "Magnus", "Halvar",
        };
        /// <summary>
        /// Sized from _patronymicRoots, which must stay declared above these lines. Static field
        /// initializers run in textual order, so the root array would otherwise still be null here.
        /// </summary>
        private static readonly string[] _malePatronymics = new string[_patronymicRoots.Length];
        private static readonly string[] _femalePatronymics = new string[_patronymicRoots.Length];

        /// <summary>
        /// Number of roles GetNickname accepts; any role outside 0 to RolesCount - 1 is treated as
        /// role 0.
        /// </summary>
        public static int RolesCount => NicknameRoles.Length;
        public const int MaxNicknameLength = 32;
        /// <summary>
        /// GetNickname uses the role integer to index both this array and HeadFallback, so the two
        /// must keep the same length and order.
        /// </summary>
        private static readonly string[] NicknameRoles = { "melee", "tank", "mage", "healer", "archer", "explorer" };
        private static readonly string[] HeadFallback = { "Blade", "Shield", "Spark", "Light", "Arrow", "Trail" };
        /// <summary>
        /// Entry 0 here and in ComicalTailFallback is the fixed tail used when a generated nickname
        /// is longer than MaxNicknameLength.
        /// </summary>
        private static readonly string[] TailFallback = { "of Dawn", "of Dusk", "of Frost", "of Ash", "of Storms", "of Oaks", "of Ravens", "of the North" };
        private static readonly string[] LegendaryHeadFallback = { "Oath", "Crown", "Legend", "Glory", "Triumph", "Wrath", "Myth", "Fate" };
        private static readonly string[] ComicalHeadFallback = { "Mug", "Boot", "Turnip", "Spoon", "Barrel", "Crumb", "Snore", "Onion" };
        private static readonly string[] ComicalTailFallback = { "Bandit", "Baron", "Hunter", "Keeper", "Bane", "Knight", "Thief", "Champion" };

        /// <summary>
        /// Builds the patronymics once; e.g. Ulf becomes Ulfsson and Ulfsdottir.
        /// </summary>
        static AdventurerNames()
        {
            for (int i = 0; i < _patronymicRoots.Length; i++)
            {
                _malePatronymics[i] = _patronymicRoots[i] + "sson";
                _femalePatronymics[i] = _patronymicRoots[i] + "sdottir";
            }
        }

        public static IReadOnlyList<string> Names => _maleNames;
        public static IReadOnlyList<string> MaleNames => _maleNames;
        public static IReadOnlyList<string> FemaleNames => _femaleNames;
        public static IReadOnlyList<string> MushokuSurnames => _mushokuSurnames;
        public static IReadOnlyList<string> VikingSurnames => _vikingSurnames;

        /// <summary>
        /// Gender is the lowest bit of the mixed seed. The seed is xored with a constant first, so
        /// this draws from a different hash than FirstName, which mixes the bare seed.
        /// </summary>
        public static bool IsFemaleFromSeed(int seedHash)
        {
            return (Mix((uint)seedHash ^ 0x3C6EF372u) & 1u) == 1u;
        }

        public static string FirstName(int seedHash, bool isFemale)
        {
            uint h = Mix((uint)seedHash);
            // Bit 24 of the hash chooses between a ready-made name and a composed one, while the
            // full hash still picks the index.
            if ((h >> 24) % 2 == 0)
            {
                var list = isFemale ? _femaleNames : _maleNames;
                return list[h % (uint)list.Length];
            }
            var roots = isFemale ? _femaleRoots : _maleRoots;
            var endings = isFemale ? _femaleEndings : _maleEndings;
            // A second mix gives the ending index, so it does not come straight from the same bits
            // as the root index.
            uint m = Mix(h ^ 0x5BD1E995u);
            return Join(roots[h % (uint)roots.Length], endings[m % (uint)endings.Length]);
        }

        /// <summary>
        /// Gender is derived from the seed, so repeated calls give the same gender and name.
        /// </summary>
        public static string FirstName(int seedHash)
        {
            return FirstName(seedHash, IsFemaleFromSeed(seedHash));
        }

        public static bool HasSurname(int seedHash, int rank)
        {
            // Rolls 0 to 99. Ranks 3 and up get a surname when the roll is below 70, lower ranks
            // when it is below 35. Example: a roll of 50 gives no surname at rank 2 but gives one
            // at rank 3.
            uint s = Mix((uint)seedHash ^ 0x1F83D9ABu) % 100u;
            uint chance = (uint)(rank >= 3 ? 70 : 35);
            return s < chance;
        }

        public static string Surname(int seedHash, bool isFemale, int rank = 1)
        {
            if (!HasSurname(seedHash, rank))
                return string.Empty;

            // h modulo 100 selects the surname family, and h shifted right by 8 is the index used
            // inside whichever family is chosen.
            uint h = Mix((uint)seedHash ^ 0x6C8E9CF5u);
            uint s = h % 100u;
            uint idx = h >> 8;

            uint mushokuPercent = (uint)(rank >= 4 ? 35 : 20);
            if (s < mushokuPercent)
                return _mushokuSurnames[idx % (uint)_mushokuSurnames.Length];

            // Surnames that are not taken from the mushoku list split evenly between the composed
            // first-plus-second style and the combined listed pool.
            uint style = Mix(h ^ 0x27D4EB2Fu) % 2u;
            if (style == 0)
            {
                uint part2 = Mix(idx ^ 0x165667B1u);
                return _surnameFirsts[idx % (uint)_surnameFirsts.Length]
                     + _surnameSeconds[part2 % (uint)_surnameSeconds.Length];
            }
            // One combined pool: the 54 listed surnames followed by 12 patronymic slots. Example:
            // idx % 66 = 60 gives p = 6, which is the root Ivar, so the result is Ivarsson or
            // Ivarsdottir depending on gender.
            uint poolSize = (uint)(_vikingSurnames.Length + _patronymicRoots.Length);
            uint x = idx % poolSize;
            if (x < (uint)_vikingSurnames.Length)
                return _vikingSurnames[x];
            uint p = x - (uint)_vikingSurnames.Length;
            return isFemale ? _femalePatronymics[p] : _malePatronymics[p];
        }

        /// <summary>
        /// An empty surname leaves just the first name, with no trailing space.
        /// </summary>
        public static string FullName(int seedHash, bool isFemale, int rank = 1)
        {
            string first = FirstName(seedHash, isFemale);
            string last = Surname(seedHash, isFemale, rank);
            return string.IsNullOrEmpty(last) ? first : first + " " + last;
        }

        /// <summary>
        /// Both FirstName and Surname receive the gender derived from the seed.
        /// </summary>
        public static string FullName(int seedHash, int rank = 1)
        {
            return FullName(seedHash, IsFemaleFromSeed(seedHash), rank);
        }

        public static string GetNickname(int seedHash, int role, int rank)
        {
            // Out-of-range roles fall back to role 0, so the NicknameRoles and HeadFallback
            // lookups below stay in bounds.
            if (role < 0 || role >= RolesCount)
                role = 0;

            uint h = Mix((uint)(seedHash ^ unchecked((int)0x9E3779B9)));
            // One roll from 0 to 99 serves both checks: ranks 5 and up are legendary below 50,
            // lower ranks are comical below 30. Example: rank 2 with roll 12 is comical, while
            // rank 6 with roll 70 is neither and uses the role's own pool.
            uint rankRoll = h % 100u;
            bool legendary = rank >= LegendaryMinRank && rankRoll < LegendaryChancePercent;
            bool comical = rank < LegendaryMinRank && rankRoll < ComicalChancePercent;

            string pool = comical ? "comical" : legendary ? "legendary" : NicknameRoles[role];
            // The list key is built from the pool name, e.g. nickname_mage_heads for role 2 when
            // the nickname is neither comical nor legendary.
            var heads = Tr.GetList("nickname_" + pool + "_heads");
            string headFallback = comical ? ComicalHeadFallback[Mix(h ^ 0x243F6A88u) % (uint)ComicalHeadFallback.Length]
                                 : legendary ? LegendaryHeadFallback[Mix(h ^ 0x243F6A88u) % (uint)LegendaryHeadFallback.Length]
                                 : HeadFallback[role];
            // Tails come from only two pools, comical or heroic, whatever the role or legendary
            // status.
            var tails = Tr.GetList("nickname_" + (comical ? "comical" : "heroic") + "_tails");
            string[] tailFallback = comical ? ComicalTailFallback : TailFallback;
            // The head draw reuses the same hash that picked the fallback head.
            string head = PickPart(heads, Mix(h ^ 0x243F6A88u), headFallback);
            string tail = PickPart(tails, Mix(h ^ 0xB7E15162u), tailFallback[Mix(h ^ 0xB7E15162u) % (uint)tailFallback.Length]);
            string nickname = head + " " + tail;
            // A nickname that is too long is replaced by the fallback head plus the first fallback
            // tail, e.g. Blade of Dawn for role 0, which fits well within 32 characters.
            return nickname.Length <= MaxNicknameLength ? nickname : headFallback + " " + tailFallback[0];
        }

        /// <summary>
        /// Returns the fallback when the pool is null or empty, or when the chosen entry is blank
        /// or contains braces, angle brackets or line breaks; any other entry comes back trimmed.
        /// Only one entry is tried, so a rejected entry is not replaced by another from the pool.
        /// </summary>
        private static string PickPart(string[] pool, uint hash, string fallback)
        {
            if (pool == null || pool.Length == 0)
                return fallback;

            string part = pool[hash % (uint)pool.Length];
            if (!string.IsNullOrWhiteSpace(part) && part.IndexOfAny(new[] { '{', '}', '<', '>', '\n', '\r' }) < 0)
                return part.Trim();

            return fallback;
        }

        public static string GenerateTitle(int seedHash, AdventurerRole role, int rank, bool isFemale)
        {
            return GenerateTitle(FullName(seedHash, isFemale, rank), seedHash, role, rank);
        }

        public static string GenerateTitle(string fullName, int seedHash, AdventurerRole role, int rank)
        {
            // A null or empty name is returned as it is.
            if (string.IsNullOrEmpty(fullName))
                return fullName;

            // A name that already holds a « » pair counts as titled and is returned unchanged, so
            // titling a name twice has no effect.
            int open = fullName.IndexOf('«');
            int close = fullName.IndexOf('»');
            if (open >= 0 && close > open)
                return fullName;

            string nickname = GetNickname(seedHash, (int)role, rank);
            string title = Tr.Get("tit_formato", fullName, nickname);
            // The text from Tr.Get is rejected when it is empty, equal to its key, or still
            // contains a brace; in that case the built-in form Name «nickname» is used.
            if (string.IsNullOrEmpty(title) || title == "tit_formato" || title.IndexOf('{') >= 0)
                title = fullName + " «" + nickname + "»";
            return title;
        }

        public static string GenerateTitle(int seedHash, AdventurerRole role, int rank)
        {
            return GenerateTitle(seedHash, role, rank, IsFemaleFromSeed(seedHash));
        }

        /// <summary>
        /// Drops the ending's first letter when it matches the root's last letter, comparing the
        /// lowered root letter directly: Thor + rik gives Thorik, not Thorrik. Only the root side
        /// is lowered, so an ending that starts with a capital letter would never match.
        /// </summary>
        private static string Join(string root, string ending)
        {
            if (root.Length > 0 && ending.Length > 0
                && char.ToLowerInvariant(root[root.Length - 1]) == ending[0])
                return root + ending.Substring(1);
            return root + ending;
        }

        /// <summary>
        /// Scrambles the bits with xor-shifts and multiplications so that nearby seeds give
        /// unrelated values. The unchecked block lets the multiplications wrap around instead of
        /// throwing in a checked build.
        /// </summary>
        private static uint Mix(uint h)
        {
            unchecked
            {
                h ^= h >> 16;
                h *= 0x85EBCA6Bu;
                h ^= h >> 13;
                h *= 0xC2B2AE35u;
                h ^= h >> 16;
                return h;
            }
        }
    }
}
