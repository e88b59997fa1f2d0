/*
 * Binds the module's admin-only settings and exposes them as static properties that the rest of
 * the module reads. Bind creates every entry and pushes the three mini boss strength values into
 * MiniBossRules, both at once and on every later change. It also parses the three comma-separated
 * lists into cached arrays and a set, which are rebuilt whenever one of those strings changes.
 * Some properties return a fixed default while their entry is still null. The others read their
 * entry directly and so need Bind to have run first.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using PRIRONOR.Monsters.Tactics;
using PRIRONOR.Monsters.MiniBosses;

namespace PRIRONOR.Monsters.Kernel
{
    public static class MonstersConfig
    {
        /// <summary>
        /// Holds the parsed Excluded list. Read replaces it whole instead of editing it, so a
        /// lookup sees either the old list or the new one. Comparison ignores case, so "hare"
        /// matches "Hare".
        /// </summary>
        private static HashSet<string> _excludedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both arrays start empty, so prefix checks find no match until Bind has parsed the
        /// configured lists.
        /// </summary>
        public static string[] ArmedHumanoidPrefixes = new string[0];
        public static string[] AgileBeastPrefixes = new string[0];

        private static ConfigEntry<MonsterDifficulty> _difficulty;
        /// <summary>
        /// Before Bind, Difficulty reads as Normal.
        /// </summary>
        public static MonsterDifficulty Difficulty { get { return _difficulty == null ? MonsterDifficulty.Normal : _difficulty.Value; } }
        private static ConfigEntry<bool> _speciesAbilities;
        /// <summary>
        /// This getter and the four below it use &amp;&amp;, so they read false before Bind.
        /// StrategicStamina, PlayerWeapons and ShowCallouts use || and read true instead.
        /// </summary>
        public static bool SpeciesAbilities { get { return _speciesAbilities != null && _speciesAbilities.Value; } }
        private static ConfigEntry<bool> _miniBossPowers;
        public static bool MiniBossPowers { get { return _miniBossPowers != null && _miniBossPowers.Value; } }
        private static ConfigEntry<bool> _humanoidPowers;
        public static bool HumanoidPowers { get { return _humanoidPowers != null && _humanoidPowers.Value; } }
        private static ConfigEntry<bool> _elementalPowers;
        public static bool ElementalPowers { get { return _elementalPowers != null && _elementalPowers.Value; } }
        private static ConfigEntry<bool> _eliteStep;
        public static bool EliteStep { get { return _eliteStep != null && _eliteStep.Value; } }
        private static ConfigEntry<bool> _obstacleJumping;
        public static bool ObstacleJumping { get { return _obstacleJumping != null && _obstacleJumping.Value; } }
        private static ConfigEntry<bool> _strategicStamina;
        public static bool StrategicStamina { get { return _strategicStamina == null || _strategicStamina.Value; } }
        private static ConfigEntry<bool> _playerWeapons;
        public static bool PlayerWeapons { get { return _playerWeapons == null || _playerWeapons.Value; } }
        private static ConfigEntry<int> _tacticalFromStars;
        /// <summary>
        /// Falls back to 2 stars before Bind, the same value as the bound default.
        /// </summary>
        public static int TacticalFromStars { get { return _tacticalFromStars == null ? 2 : _tacticalFromStars.Value; } }
        private static ConfigEntry<bool> _callouts;
        public static bool ShowCallouts { get { return _callouts == null || _callouts.Value; } }
        private static ConfigEntry<bool> _miniBosses;
        /// <summary>
        /// From here on, the getters dereference their entry without a null check, so they are only
        /// valid after Bind.
        /// </summary>
        public static bool MiniBossesEnabled { get { return _miniBosses.Value; } }
        private static ConfigEntry<bool> _pack;
        public static bool PackEnabled { get { return _pack.Value; } }
        private static ConfigEntry<float> _chance;
        public static float MiniBossChance { get { return _chance.Value; } }
        private static ConfigEntry<float> _replacementChance;
        public static float ReplacementChance { get { return _replacementChance.Value; } }
        private static ConfigEntry<float> _radius;
        public static float MiniBossRadius { get { return _radius.Value; } }
        private static ConfigEntry<int> _maxReplacements;
        public static int MaxReplacements { get { return _maxReplacements.Value; } }
        private static ConfigEntry<int> _packExtra;
        public static int PackExtra { get { return _packExtra.Value; } }
        private static ConfigEntry<string> _excluded;
        private static ConfigEntry<string> _armed;
        private static ConfigEntry<string> _agile;

        /// <summary>
        /// Wraps the text in a description that carries the admin-only flag used by these settings.
        /// A null range leaves the value unconstrained.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        /// <summary>
        /// Each cfg.Bind call returns the entry with the value saved in the config file when the
        /// key already exists there; otherwise it uses the default given here.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            _difficulty = cfg.Bind("Monster AI", "Difficulty", MonsterDifficulty.Normal,
                Admin("Off = vanilla AI. Normal: creatures encircle and form shield lines, 15 % parry, " +
                    "10 % sidestep, max 2 attackers at once. Hard: also flank and react to your style " +
                    "(blocking, bow), 25 % parry, 20 % sidestep. Brutal: 35 % parry, 30 % sidestep, 3 attackers. " +
                    "Difficulty alone does not change health or damage; SpeciesAbilities controls temporary boosts. " +
                    "Only armed humanoids (skeletons, draugr, goblins, charred) block or parry."));
            _obstacleJumping = cfg.Bind("Monster AI", "ObstacleJumping", true,
                Admin("Allow compatible ground creatures to physically jump over low obstacles when movement " +
                    "is blocked. Checks body clearance and dry, non-lava landing; excludes heavy, flying and " +
                    "unknown bodies. Independent of SpeciesAbilities; Difficulty Off disables it. Server enforced."));
            _strategicStamina = cfg.Bind("Monster AI", "StrategicStamina", true,
                Admin("Armed humanoids (ArmedHumanoids list) have their own stamina and combat jumps (a leap " +
                    "to close 4.5-9 m, a hop back when spent); other creatures are unchanged. Details: every " +
                    "attack, block and sidestep costs some, and an empty " +
                    "creature cannot string attacks or defend until it recovers half. Each creature spends it its " +
                    "own way (reckless long strings, measured with a reserve to defend, or patient until you are " +
                    "open). The reserve and the share of clever creatures grow with nearby player power (0-100). " +
                    "Difficulty Off disables it. Server enforced."));
            _speciesAbilities = cfg.Bind("Monster AI", "SpeciesAbilities", true, Admin(
                "Wild abilities per family, 7 s with a 20 s cooldown, announced by the species alert: rage (+30% damage, +25% speed when " +
                "hurt), venom (hits add poison), howl (the pack runs faster), stone skin (physical damage x0.75 when " +
                "hurt), pursuit (+20% speed). Agile beasts backstep and pounce. Difficulty Off disables all monster tactics and abilities."));
            _humanoidPowers = cfg.Bind("Monster AI", "HumanoidPowers", true,
                Admin("Shamans warn before rooting a fixed 2.5 m circle for 2 s (6 s control resistance afterwards) or shielding a nearby ally for 120 damage/10 s with 25% melee thorns. Ancestral warriors may visibly ready a guard after repeated hits. SpeciesAbilities and Difficulty must also be enabled."));
            _callouts = cfg.Bind("Monster AI", "FormationCallouts", true,
                Admin("Show a short message when creatures form a formation against you."));
            _elementalPowers = cfg.Bind("Monster AI", "ElementalPowers", true, Admin(
                "Requires MT.Magic. Both shamans alternate the original fireball, ice lance and stone bullet. " +
                "Cultists/surtlings/charred mages use fire; drakes use ice; golems and elite greydwarf brutes use earth. Damage and 8-12 s cooldown scale with nearby player power (combat equipment, health and unlocked progression, 0-100); 1.4 s interruptible warning. SpeciesAbilities and Difficulty must be enabled."));
            _eliteStep = cfg.Bind("Monster AI", "EliteToukiStep", true, Admin(
                "Requires MT.Touki. Fighters of 3+ stars or rank 2+ mini bosses may close distance or escape sideways with the original Step effects against player power 50+. Ground-only, collision checked, 0.5 s warning, 12-18 s cooldown, no damage or invulnerability. Applies to skeletons, draugr, fulings, charred fighters, fenrings, ulvs and asksvins. SpeciesAbilities and Difficulty must be enabled."));
            _playerWeapons = cfg.Bind("Monster AI", "PlayerWeapons", true,
                Admin("Skeletons, draugr, fulings and charred fighters (not archers, casters, brutes or bosses), " +
                    "wild or summoned, wield a one-handed player sword, axe or mace of their biome and use the " +
                    "player's animations, so they string the same consecutive attacks as a player. The " +
                    "weapon is never dropped. Applies to creatures that spawn or load after the change. " +
                    "Experimental: turn it off if their poses look wrong."));
            // Uses its own ConfigDescription so it can pass a 0 to 3 star range, while keeping the
            // same admin-only flag that Admin sets.
            _tacticalFromStars = cfg.Bind("Monster AI", "TacticalFromStars", 2, new ConfigDescription(
                "Creatures below this many stars keep the vanilla AI (no extra cost); armed humanoids always fight " +
                "tactically. 3+ star creatures and mini bosses use the full elite AI and show their Tōki. " +
                "0 = every creature is tactical.",
                new AcceptableValueRange<int>(0, 3), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Read parses these two strings into ArmedHumanoidPrefixes and AgileBeastPrefixes,
            // trimming spaces around entries and dropping empty ones.
            _armed = cfg.Bind("Monster AI", "ArmedHumanoids", "Skeleton,Draugr,Goblin,Charred",
                Admin("Prefab prefixes (comma separated) of armed humanoids that may block, parry and hold formations."));
            _agile = cfg.Bind("Monster AI", "AgileBeasts", "Wolf,Fenring,Ulv,Asksvin",
                Admin("Prefab prefixes of beasts that can sidestep an attack."));

            _miniBosses = cfg.Bind("Mini Bosses", "Enabled", true,
                Admin("A creature that spawns away from players can become a mini boss (bigger, total health x2/x3/x4 by rank, with rank based on the least powerful nearby player " +
                    "(combat equipment, health and unlocked progression)). Never right in front of you."));
            _miniBossPowers = cfg.Bind("Mini Bosses", "Powers", true,
                Admin("Telegraphed species powers: armed melee cleave, heavy tremor, woodland root pulse and blob venom burst. Dodge, block or interrupt the windup. No summons or building damage."));
            _chance = cfg.Bind("Mini Bosses", "Chance", 0.15f,
                Admin("Chance that a spawning creature becomes a mini boss, if there is no other one in Radius.",
                    new AcceptableValueRange<float>(0f, 1f)));
            _radius = cfg.Bind("Mini Bosses", "Radius", 100f,
                Admin("Only one mini boss alive within this many meters.", new AcceptableValueRange<float>(20f, 500f)));
            _replacementChance = cfg.Bind("Mini Bosses", "ReplacementChance", 0.4f,
                Admin("When a mini boss dies, chance that another one (one rank higher) comes.",
                    new AcceptableValueRange<float>(0f, 1f)));
            _pack = cfg.Bind("Mini Bosses", "Pack", true,
                Admin("Mini bosses come with a small escort of their own kind (Elite none, Champion 1, Lord 2)."));
            _packExtra = cfg.Bind("Mini Bosses", "PackExtra", 0,
                Admin("Extra escort members (negative = fewer). Max 2 in total.",
                    new AcceptableValueRange<int>(-4, 4)));
            _maxReplacements = cfg.Bind("Mini Bosses", "MaxReplacements", 2,
                Admin("How many mini bosses can come one after another.", new AcceptableValueRange<int>(0, 2)));
            // IsExcluded matches these against whole prefab names, ignoring case. Names starting
            // with Dverger are excluded in code whatever this list holds.
            _excluded = cfg.Bind("Mini Bosses", "Excluded",
                "Seagal,Crow,Chicken,Hen,Hare,Fish1,Fish2,Fish3,Leech,Bat",
                Admin("Creature prefabs that never become mini bosses nor use the tactics. " +
                    "Flyers, tamed, bosses and Dvergr are always excluded."));

            // Sync writes the current value into MiniBossRules now and again on every change, so
            // those static fields follow the config without polling. The three entries are not
            // stored in fields of this class.
            Sync(cfg.Bind("Mini Boss Strength", "HealthBonusMultiplier", 1f, Admin(
                "Scales the mini boss health bonus by rank (Elite x2, Champion x3, Lord x4). 0 = normal health, 2 = double bonus.",
                new AcceptableValueRange<float>(0f, 3f))), v => MiniBossRules.HealthBonusMultiplier = v);
            Sync(cfg.Bind("Mini Boss Strength", "DamageBonusMultiplier", 1f, Admin(
                "Scales the mini boss damage bonus by rank (Elite x1.5, Champion x2, Lord x2.5). 0 = normal damage.",
                new AcceptableValueRange<float>(0f, 3f))), v => MiniBossRules.DamageBonusMultiplier = v);
            Sync(cfg.Bind("Mini Boss Strength", "PowerHealthExtra", 0.5f, Admin(
                "Extra mini boss health at nearby player power 100 (0.5 = +50 %, scales linearly). 0 = never scales with the player.",
                new AcceptableValueRange<float>(0f, 2f))), v => MiniBossRules.PowerHealthExtra = v);

            // Parses the lists once now, then reparses on change. All three subscriptions call the
            // same Read, so editing any one list rebuilds all three results.
            Read();
            _excluded.SettingChanged += (a, b) => Read();
            _armed.SettingChanged += (a, b) => Read();
            _agile.SettingChanged += (a, b) => Read();
        }

        /// <summary>
        /// The handler reads entry.Value when the event fires, so each change applies the new
        /// number rather than the value from bind time.
        /// </summary>
        private static void Sync(ConfigEntry<float> entry, Action<float> apply)
        {
            apply(entry.Value);
            entry.SettingChanged += (a, b) => apply(entry.Value);
        }

        /// <summary>
        /// Builds the new set completely before assigning it, so IsExcluded never sees a partly
        /// filled set. The prefix arrays are likewise swapped for fresh arrays rather than
        /// modified.
        /// </summary>
        private static void Read()
        {
            HashSet<string> excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string entry in Split(_excluded.Value)) excluded.Add(entry);
            _excludedSet = excluded;
            ArmedHumanoidPrefixes = Split(_armed.Value);
            AgileBeastPrefixes = Split(_agile.Value);
        }

        /// <summary>
        /// Splits on commas, trims each part and drops blanks; null yields an empty array. For
        /// example, "Wolf, ,Fenring," gives [Wolf, Fenring].
        /// </summary>
        private static string[] Split(string value)
        {
            List<string> result = new List<string>();
            foreach (string part in (value ?? string.Empty).Split(','))
                if (part.Trim().Length > 0) result.Add(part.Trim());
            return result.ToArray();
        }

        /// <summary>
        /// Null or empty names are never excluded. Any name starting with Dverger, in any case, is
        /// excluded, so DvergerMage is excluded without being in the list. Other names must match a
        /// list entry exactly apart from case: Hare is excluded, but Hare(Clone) is not.
        /// </summary>
        public static bool IsExcluded(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            if (prefab.StartsWith("Dverger", StringComparison.OrdinalIgnoreCase)) return true;
            return _excludedSet.Contains(prefab);
        }
    }
}
