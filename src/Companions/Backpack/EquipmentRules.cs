using System;
using System.Collections.Generic;
using System.Linq;

namespace PRIRONOR.Companions.Backpack
{
    // Which gear a companion SPAWNS WITH. Pure selection logic - no Unity calls, deterministic, so it is
    // directly unit-testable. Fixed uniforms serve the soldier jobs; the adventurer alone rolls its own
    // archetype (Swordsman / Archer / Mage / Healer / Tank / Explorer) and a stage-appropriate loadout from per-stage tables.
    // Stages run 0 (Early) -> 7 (Ashlands); anything outside is clamped.
    // Armour tables also exist as mutable per-stage lists so gear found at runtime can be added next to the
    // base entries; a catalog scanner hook and slot / two-handed resolvers let other code feed them.
    internal static class EquipmentRules
    {
        internal const int LoadoutVersion = 4; // bump forces re-equip of already-spawned ("wild") companions on load
        internal const int AnyRole = -1; // spawn override: leave the archetype to the seeded roll (>= 0 pins a specific AdventurerRole by ordinal)
        internal const int TankSledgePercent = 45; // chance a tank takes the stage's great-sledge instead of mace + shield
        internal static readonly int RoleCount = Enum.GetValues(typeof(AdventurerRole)).Length; // role override bound

        // --- Archetype common-ness (the roll) ---
        private static readonly int[] RoleWeight = { 35, 20, 20, 10, 15 }; // per AdventurerRole ordinal (sums to 100)
        /// <summary>
        /// Must equal the sum of RoleWeight, or the roll stops matching the stated percentages.
        /// </summary>
        private const uint TotalRoleWeight = 100;

        private const int StageCount = 8;

        internal static int ClampStage(int stage)
        {
            // Example: -3 becomes 0 and 12 becomes 7. Every stage table must therefore have
            // exactly StageCount rows.
            if (stage < 0) { return 0; }
            return stage > StageCount - 1 ? StageCount - 1 : stage;
        }

        // Copies a base stage table into per-stage lists that can grow at runtime.
        private static List<string>[] InitLists(string[][] baseTable)
        {
            var lists = new List<string>[StageCount];
            // Copies each row, so adding runtime gear never changes the readonly base tables. The
            // base table needs at least StageCount rows.
            for (int i = 0; i < StageCount; i++) { lists[i] = new List<string>(baseTable[i]); }
            return lists;
        }

        // Resolves a role override (AnyRole / ordinal) to a concrete role; AnyRole or an out-of-range ordinal -> the seeded roll.
        internal static AdventurerRole ResolveRole(int chosen, int seed)
        {
            // A pinned ordinal beyond the enum falls back to the seeded roll instead of producing
            // an undefined role.
            if (chosen < 0 || chosen >= RoleCount) return RoleFromSeed(seed);
            return (AdventurerRole)chosen;
        }

        // Deterministic weighted roll from the spawn seed. Healer is the rare one.
        internal static AdventurerRole RoleFromSeed(int seed) { int r = (int)(((uint)((long)seed * 2654435761L) % TotalRoleWeight)); for (int i = 0; i < RoleWeight.Length; i++) { if (r < RoleWeight[i]) { return (AdventurerRole)i; } r -= RoleWeight[i]; } return AdventurerRole.Swordsman; }

        internal static bool IsMage(AdventurerRole r) { return r == AdventurerRole.OffensiveMage || r == AdventurerRole.Healer; }
        /// <summary>
        /// Health multipliers: tank 1.5, mage and healer 0.85, everyone else 1.0. Damage: healer
        /// 0.7, tank 0.8, everyone else 1.0.
        /// </summary>
        internal static float RoleHealth(AdventurerRole r) { return r == AdventurerRole.Tank ? 1.5f : (IsMage(r) ? 0.85f : 1.0f); }  // squishier
        internal static float RoleDamage(AdventurerRole r) { return r == AdventurerRole.Healer ? 0.7f : (r == AdventurerRole.Tank ? 0.8f : 1.0f); } // squishier

        internal const int EliteStage = 5; // stages >= this always draw from their own row (no fallback to the previous stage)
        // Slot to REPLACE when a gift of this slot arrives while that slot is already occupied - a player gift always wins over the equipment system's own pick
        internal static void ReplaceSlot(List<string> gifted, string newPrefab, int newSlotKind, Func<string, int> slotKindOf) { for (int i = gifted.Count - 1; i >= 0; i--) { if (SameSlot(slotKindOf(gifted[i]), newSlotKind)) gifted.RemoveAt(i); } gifted.Add(newPrefab); }
        /// <summary>
        /// Negative slot kinds never match, not even each other. A gift with an unknown slot is
        /// added alongside the others instead of replacing anything.
        /// </summary>
        internal static bool SameSlot(int a, int b) { return a == b && a >= 0; }

        // ---------------- Fixed, high-visibility uniforms (stage table) ----------------
        private static readonly string[][] InfantryUniforms = {
            new[] { "SwordBronze", "ShieldBronzeBuckler", "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeLinen" },
            new[] { "SwordBronze", "ShieldBronzeBuckler", "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeLinen" },
            new[] { "SwordIron", "ShieldBanded", "HelmetIron", "ArmorIronChest", "ArmorIronLegs", "CapeLinen" },
            new[] { "SwordIron", "ShieldBanded", "HelmetIron", "ArmorIronChest", "ArmorIronLegs", "CapeLinen" },
            new[] { "SwordSilver", "ShieldSilver", "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs", "CapeLinen" },
            new[] { "SwordBlackmetal", "ShieldBlackmetal", "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "CapeLinen" },
            new[] { "SwordMistwalker", "ShieldCarapace", "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "CapeFeather" },
            new[] { "SwordNiedhogg", "ShieldFlametal", "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs", "CapeAsh" }
        };

        private static readonly string[][] CaptainUniforms = {
            new[] { "AxeBronze", "ShieldBronzeBuckler", "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeLox" },
            new[] { "AxeBronze", "ShieldBronzeBuckler", "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeLox" },
            new[] { "Battleaxe", "HelmetIron", "ArmorIronChest", "ArmorIronLegs", "CapeLox" },
            new[] { "Battleaxe", "HelmetIron", "ArmorIronChest", "ArmorIronLegs", "CapeLox" },
            new[] { "BattleaxeCrystal", "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs", "CapeWolf" },
            new[] { "THSwordKrom", "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "CapeLox" },
            new[] { "THSwordKrom", "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "CapeAsksvin" },
            new[] { "THSwordSlayer", "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs", "CapeAsh" }
        };

        internal static readonly string[] Knives = {
            "KnifeFlint", "KnifeCopper", "KnifeCopper", "KnifeChitin", "KnifeSilver", "KnifeBlackMetal", "KnifeSkollAndHati", "KnifeSkollAndHati"
        };

        private static readonly string[][] ArcherUniforms = {
            new[] { "BowFineWood", "ArrowBronze", "KnifeCopper", "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeLinen" },
            new[] { "BowFineWood", "ArrowBronze", "KnifeCopper", "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeLinen" },
            new[] { "BowFineWood", "ArrowIron", "KnifeCopper", "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeLinen" },
            new[] { "BowHuntsman", "ArrowIron", "KnifeChitin", "HelmetRoot", "ArmorRootChest", "ArmorRootLegs", "CapeLinen" },
            new[] { "BowHuntsman", "ArrowSilver", "KnifeSilver", "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs", "CapeLinen" },
            new[] { "BowDraugrFang", "ArrowNeedle", "KnifeBlackMetal", "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs", "CapeLinen" },
            new[] { "BowSpineSnap", "ArrowCarapace", "KnifeSkollAndHati", "HelmetMage", "ArmorMageChest", "ArmorMageLegs", "CapeFeather" },
            new[] { "BowAshlands", "ArrowCharred", "KnifeSkollAndHati", "HelmetAshlandsMediumHood", "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs", "CapeAsh" }
        };

        /// <summary>
        /// Order matters: caster and Explorer adventurers return empty first, bow users get only a
        /// knife, tanks get nothing, and everyone else gets a bow plus arrows. ResolveRole is
        /// called again at each check, but it is deterministic, so every call gives the same role
        /// for the same arguments.
        /// </summary>
        internal static string[] Backup(CompanionJob job, int stage, int seed, int role)
        {
            // Caster archetypes + the Explorer carry NO backup gear
            if (job == CompanionJob.Adventurer && (MageEquipmentRules.IsStaffOnlyRole(ResolveRole(role, seed)) || ResolveRole(role, seed) == AdventurerRole.Explorer)) { return Array.Empty<string>(); }
            int t = ClampStage(stage);
            // Each method XORs the seed with its own constant, so backup, tank and build draws
            // come from separate Random streams. Adding a draw in one method does not shift the
            // picks in another.
            var rng = new Random(seed ^ 625341585);
            bool bowUser = job == CompanionJob.Archer || (job == CompanionJob.Adventurer && (ResolveRole(role, seed) == AdventurerRole.Archer || ResolveRole(role, seed) == AdventurerRole.OffensiveMage));
            // Knives is indexed directly by the clamped stage, so it needs one entry per stage.
            if (bowUser) { return new[] { Knives[t] }; }
            // Any adventurer role other than caster, Explorer, archer or tank reaches this point
            // and carries a bow plus arrows as backup.
            if (job == CompanionJob.Adventurer && ResolveRole(role, seed) == AdventurerRole.Tank) { return new string[0]; } // tanks carry no backup arms/ammo
            // The stage is capped at 5 here because crossbows first appear in rows 6 and 7.
            // Keeping them out means the arrows picked on the next line always fit the bow. At
            // stage 7 this can pair a stage-5 bow with stage-7 arrows.
            string bow = PickFromStages(AdventurerBows, Math.Min(t, 5), rng);
            return new[] { bow, PickFromStages(AdventurerArrows, t, rng) };
        }

        internal static string[] Loadout(CompanionJob job, int stage, int seed, int role)
        {
            int t = ClampStage(stage);
            // The stage is already clamped before it reaches the explorer rules.
            if (job == CompanionJob.Adventurer && ResolveRole(role, seed) == AdventurerRole.Explorer) { return ExplorerEquipmentRules.Loadout(t); } // the explorer archetype has its own loadout rules
            switch (job)
            {
                case CompanionJob.Adventurer: return BuildDiverseAdventurer(ResolveRole(role, seed), seed, t);
                // Uniform rows are returned as the shared static arrays themselves, so a caller
                // that writes into the result changes the table for every later spawn.
                case CompanionJob.Archer: return ArcherUniforms[t];
                case CompanionJob.Captain:
                case CompanionJob.Master: return CaptainUniforms[t];
                case CompanionJob.Infantry: return InfantryUniforms[t];
                // Used for any job not listed above.
                default: return DefaultRags;
            }
        }

        // Tank weapons: the stage's great-sledge (when it has one) at TankSledgePercent, otherwise a one-handed mace + heavy shield.
        internal static string[] TankWeapon(int seed, int stage)
        {
            int t = ClampStage(stage);
            var rng = new Random(seed ^ 739982445);
            // Short-circuit: stage 0 has no sledge, so it always yields mace plus shield without
            // consuming a draw. On every other stage the Next(100) draw happens first and shifts
            // the mace and shield picks.
            if (TankSledge[t] != null && rng.Next(100) < TankSledgePercent) { return new[] { TankSledge[t] }; }
            string mace = PickFromStages(TankOneHandWeapons, t, rng, 0.25);
            string shield = PickFromStages(TankHeavyShields, t, rng, 0.25);
            return new[] { mace, shield };
        }

        // Adventurer build for a chosen archetype: swordsman = weapon (+ shield) | archer = bow/crossbow + ammo |
        // mage / healer = a stage staff | tank = mace + shield or a great-sledge.
        private static string[] BuildDiverseAdventurer(AdventurerRole role, int seed, int t)
        {
            // Runs before any draw, so lists grown by the scanner are already visible to this
            // spawn's picks.
            DynamicCatalogScanner?.Invoke(); // let runtime-found gear join the generated tables before each new spawn
            // The sequence and number of rng draws below fix what a given seed produces.
            // Reordering, adding or removing a draw changes the gear of every seed, which is the
            // kind of change LoadoutVersion exists to force onto existing companions.
            var rng = new Random(seed ^ 1540483477);
            var items = new List<string>(8);
            switch (role)
            {
                case AdventurerRole.Tank:
                    items.AddRange(TankWeapon(seed, t)); // mace + shield or sledge, scaling with stage
                    break;
                case AdventurerRole.Archer:
                    string bow = PickFromStages(AdventurerBows, t, rng); items.Add(bow); // best representable at this stage
                    // A crossbow gets a fixed bolt, not a table pick: charred bolts at stage 7,
                    // blackmetal bolts below it.
                    if (bow.StartsWith("Crossbow", StringComparison.Ordinal)) { items.Add(t >= 7 ? "BoltCharred" : "BoltBlackmetal"); } // a crossbow fires BOLTS, never arrows
                    else { items.Add(PickFromStages(AdventurerArrows, t, rng)); }
                    break;
                case AdventurerRole.OffensiveMage:
                case AdventurerRole.Healer:
                    items.Add(MageEquipmentRules.StaffForStage(t)); // one role staff
                    break;
                default:
                    string wpn = PickFromStages(WarriorWeapons, t, rng); items.Add(wpn);
                    // Two-handed weapons never get a shield. A one-handed weapon gets one 70% of
                    // the time. The shield draw happens only in that branch.
                    if (!IsTwoHanded(wpn) && rng.NextDouble() < 0.7) { items.Add(PickFromStages(WarriorShields, t, rng)); }
                    break;
            }

            // Armour: a COMPLETE SET of the role's weight class when one is available, otherwise one piece per slot
            // drawn from the per-stage armour lists
            string helm = null, chest = null, legs = null;
            // Weight class: tank is heavy, archer is medium, mage and healer are light. Any other
            // role flips a coin between heavy and medium, and that flip consumes a draw before
            // Pick runs.
            ArmorSet piece = AdventurerArmorSets.Pick(role == AdventurerRole.Tank ? ArmorWeight.Heavy : (role == AdventurerRole.Archer ? ArmorWeight.Medium : (IsMage(role) ? ArmorWeight.Mage : (rng.NextDouble() < 0.5 ? ArmorWeight.Heavy : ArmorWeight.Medium))), t, rng);
            if (piece != null) { helm = piece.Helmet; chest = piece.Chest; legs = piece.Legs; }
            else
            {
                switch (role)
                {
                    case AdventurerRole.Tank: helm = PickFromStages(DynHeavyHelmets, t, rng, 0.25); chest = PickFromStages(DynHeavyChests, t, rng, 0.2); legs = PickFromStages(DynHeavyLegs, t, rng, 0.25); break;
                    case AdventurerRole.Archer: helm = PickFromStages(DynMediumHelmets, t, rng, 0.1); chest = PickFromStages(DynMediumChests, t, rng, 0.1); legs = PickFromStages(DynMediumLegs, t, rng, 0.1); break;
                    case AdventurerRole.OffensiveMage:
                    case AdventurerRole.Healer: helm = PickFromStages(DynMageHelmets, t, rng, 0.1); chest = PickFromStages(DynMageChests, t, rng, 0.1); legs = PickFromStages(DynMageLegs, t, rng, 0.1); break;
                    default: helm = rng.NextDouble() < 0.5 ? PickFromStages(DynHeavyHelmets, t, rng, 0.35) : PickFromStages(DynMediumHelmets, t, rng, 0.35); chest = rng.NextDouble() < 0.55 ? PickFromStages(DynHeavyChests, t, rng, 0.3) : PickFromStages(DynMediumChests, t, rng, 0.3); legs = rng.NextDouble() < 0.55 ? PickFromStages(DynHeavyLegs, t, rng, 0.3) : PickFromStages(DynMediumLegs, t, rng, 0.3); break;
                }
            }
            // Short-circuit: the 12% skip roll is drawn only for non-tanks below EliteStage. Tanks
            // and elite stages always keep a non-null helmet and consume no draw here.
            if (role == AdventurerRole.Tank || t >= EliteStage || rng.NextDouble() >= 0.12) { if (helm != null) { items.Add(helm); } } // head armour is occasionally skipped below the elite stages - never for the tank
            if (chest != null) { items.Add(chest); }
            if (legs != null) { items.Add(legs); }
            // role-specific capes: healers and elite stages always wear one, others most of the time
            double capeChance = role == AdventurerRole.Healer ? 1.0 : (t == 0 ? 0.65 : (t >= EliteStage ? 1.0 : 0.9));
            if (rng.NextDouble() < capeChance) { string cape = PickCapeForRole(role, t, rng); if (cape != null) { items.Add(cape); } }
            return items.ToArray();
        }

        // Role-appropriate cape table: mage, healer, tank, archer, swordsman (default)
        private static string PickCapeForRole(AdventurerRole role, int t, Random rng)
        {
            string[][] table;
            switch (role)
            {
                case AdventurerRole.OffensiveMage: table = MageCapes; break;
                case AdventurerRole.Healer: table = HealerCapes; break;
                case AdventurerRole.Tank: table = TankCapes; break;
                case AdventurerRole.Archer: table = ArcherCapes; break;
                default: table = SwordsmanCapes; break;
            }
            return PickFromStages(table, t, rng, 0.1);
        }

        // Random entry of the stage row; below the elite stages the previous stage's row is used with prevTierChance.
        private static string PickFromStages(string[][] table, int t, Random rng, double prevTierChance = 0.25)
        {
            // Elite stages always draw from their own row.
            if (t >= EliteStage) { prevTierChance = 0.0; }
            // Stage 0 has no previous row, and elite stages force the chance to 0. In both cases
            // no NextDouble is drawn, which keeps the draw sequence shorter there. Example: at t=3
            // with the default 0.25, about one pick in four comes from row 2.
            int row = t > 0 && rng.NextDouble() < prevTierChance ? t - 1 : t;
            string[] options = table[row];
            // An empty row returns null. Callers either check for null or add the result as is.
            return options.Length != 0 ? options[rng.Next(options.Length)] : null;
        }

        private static string PickFromStages(List<string>[] table, int t, Random rng, double prevTierChance = 0.25)
        {
            if (t >= EliteStage) { prevTierChance = 0.0; }
            int row = t > 0 && rng.NextDouble() < prevTierChance ? t - 1 : t;
            // Unlike the array overload, this one tolerates a null table or an out-of-range row
            // and returns null, because these lists are public and can be changed at runtime.
            List<string> options = table != null && row >= 0 && row < table.Length ? table[row] : null;
            return options != null && options.Count != 0 ? options[rng.Next(options.Count)] : null;
        }

        // ---------------- Adventurer: diverse stage-scaled build (sword&shield / bow / staff / mace) ----------------
        // Weapons per stage: best representable at that stage + a blend of lower-tier options.
        private static readonly string[][] WarriorWeapons = new string[][]
        {
            new[] { "SwordBronze", "AxeBronze", "MaceBronze", "SpearBronze", "KnifeCopper" },                                           // 0 early
            new[] { "SwordBronze", "AxeBronze", "MaceBronze", "SpearBronze", "AtgeirBronze", "KnifeCopper" },                         // 1 early
            new[] { "SwordIron", "MaceIron", "AxeIron", "SpearElderbark", "Battleaxe", "AtgeirIron", "SwordBronze" },                // 2 early-mid, 2H unlocked
            new[] { "SwordIron", "MaceIron", "AxeIron", "SpearElderbark", "Battleaxe", "AtgeirIron", "KnifeChitin" },                // 3 mid
            new[] { "SwordSilver", "MaceSilver", "MaceFrost", "SpearWolfFang", "BattleaxeCrystal", "KnifeSilver", "SwordIron" },     // 4 mid-late
            new[] { "SwordBlackmetal", "MaceNeedle", "AxeBlackMetal", "AtgeirBlackmetal", "KnifeBlackMetal", "THSwordKrom", "MaceFrost" }, // 5 late
            new[] { "SwordMistwalker", "AxeJotunBane", "SpearCarapace", "AtgeirHimminAfl", "THSwordKrom", "KnifeSkollAndHati" },      // 6 post-mid
            new[] { "SwordNiedhogg", "SwordDyrnwyn", "MaceEldner", "AxeBerzerkr", "THSwordSlayer", "SpearSplitner", "SwordMistwalker" } // 7 Ashlands
        };
        private static readonly string[][] WarriorShields = new string[][]
        {
            new[] { "ShieldBronzeBuckler", "ShieldWood" },                       // 0
            new[] { "ShieldBronzeBuckler", "ShieldWood" },                       // 1
            new[] { "ShieldBanded", "ShieldIronBuckler", "ShieldBronzeBuckler" },// 2
            new[] { "ShieldBanded", "ShieldIronBuckler" },                       // 3
            new[] { "ShieldSilver", "ShieldBanded", "ShieldIronBuckler" },       // 4
            new[] { "ShieldBlackmetal", "ShieldSilver" },                        // 5
            new[] { "ShieldCarapace", "ShieldCarapaceBuckler", "ShieldBlackmetal" }, // 6 post-mid
            new[] { "ShieldFlametal", "ShieldCarapace", "ShieldCarapaceBuckler" }    // 7 Ashlands
        };
        // Tank one-handed weapons: maces only, bronze -> iron -> silver/frost -> needle -> eldner
        private static readonly string[][] TankOneHandWeapons = new string[][]
        {
            new[] { "MaceBronze" },                 // 0
            new[] { "MaceBronze" },                 // 1
            new[] { "MaceIron", "MaceBronze" },     // 2
            new[] { "MaceIron" },                   // 3
            new[] { "MaceSilver", "MaceFrost" },    // 4
            new[] { "MaceNeedle", "MaceFrost" },    // 5
            new[] { "MaceNeedle", "MaceFrost" },    // 6
            new[] { "MaceEldner", "MaceNeedle" }    // 7 Ashlands
        };
        // Tank shield table: tower shields from the start, heavy silver/blackmetal, carapaces, and Flametal at the end
        private static readonly string[][] TankHeavyShields = new string[][]
        {
            new[] { "ShieldBronzeBuckler", "ShieldBoneTower", "ShieldWoodTower" },                  // 0
            new[] { "ShieldBoneTower", "ShieldWoodTower", "ShieldBronzeBuckler" },                  // 1
            new[] { "ShieldIronTower", "ShieldBoneTower", "ShieldBanded" },                         // 2
            new[] { "ShieldIronTower", "ShieldSerpentscale", "ShieldBanded" },                      // 3
            new[] { "ShieldSerpentscale", "ShieldIronTower", "ShieldSilver" },                      // 4
            new[] { "ShieldBlackmetalTower", "ShieldSerpentscale", "ShieldBlackmetal" },            // 5
            new[] { "ShieldBlackmetalTower", "ShieldCarapace", "ShieldSerpentscale" },              // 6
            new[] { "ShieldFlametalTower", "ShieldFlametal", "ShieldCarapace" }                     // 7
        };
        // Tank great-sledge per stage (taken at TankSledgePercent); null = one-hand tables only
        private static readonly string[] TankSledge = { null, "SledgeStagbreaker", "SledgeStagbreaker", "SledgeIron", "SledgeIron", "SledgeIron", "SledgeDemolisher", "SledgeDemolisher" };
        // Adventurer bows per stage (crossbows from stage 6)
        private static readonly string[][] AdventurerBows = new string[][]
        {
            new[] { "BowFineWood", "Bow" },                                                                 // 0
            new[] { "BowFineWood", "Bow" },                                                                 // 1
            new[] { "BowFineWood", "BowHuntsman" },                                                         // 2
            new[] { "BowHuntsman", "BowFineWood" },                                                         // 3
            new[] { "BowDraugrFang", "BowHuntsman" },                                                       // 4
            new[] { "BowDraugrFang", "BowHuntsman" },                                                       // 5
            new[] { "BowSpineSnap", "CrossbowArbalest", "BowDraugrFang" },                                  // 6
            new[] { "BowAshlands", "BowAshlandsBlood", "BowAshlandsStorm", "CrossbowRipper", "BowSpineSnap" } // 7
        };
        private static readonly string[][] AdventurerArrows = new string[][]
        {
            new[] { "ArrowBronze", "ArrowFire", "ArrowFlint" },        // 0
            new[] { "ArrowBronze", "ArrowFire", "ArrowFlint" },        // 1
            new[] { "ArrowIron", "ArrowPoison", "ArrowBronze" },       // 2
            new[] { "ArrowIron", "ArrowPoison", "ArrowObsidian" },     // 3
            new[] { "ArrowSilver", "ArrowFrost", "ArrowObsidian" },    // 4
            new[] { "ArrowNeedle", "ArrowFrost", "ArrowSilver" },      // 5
            new[] { "ArrowCarapace", "ArrowNeedle", "ArrowFrost" },    // 6
            new[] { "ArrowCharred", "ArrowCarapace" }                  // 7
        };
        // Two-handed = occupies BOTH hands (shield impossible): Battleaxe, Atgeir, THSword, Sledges, bows, crossbows,
        // staves, Berzerkr axes and the Skoll and Hati knives. Everything else = weapon + shield
        internal static Func<string, int> DynamicSlotResolver;
        internal static Func<string, bool> DynamicTwoHandedResolver;
        internal static Action DynamicCatalogScanner;
        private static bool IsTwoHanded(string weapon)
        {
            if (string.IsNullOrEmpty(weapon)) { return false; }
            // When set, the resolver replaces the name-prefix rules entirely; they are not used as
            // a fallback.
            if (DynamicTwoHandedResolver != null) { return DynamicTwoHandedResolver(weapon); }
            return weapon.StartsWith("Battleaxe", StringComparison.Ordinal) || weapon.StartsWith("Atgeir", StringComparison.Ordinal) || weapon.StartsWith("THSword", StringComparison.Ordinal)
                || weapon.StartsWith("Sledge", StringComparison.Ordinal) || weapon.StartsWith("Bow", StringComparison.Ordinal) || weapon.StartsWith("Crossbow", StringComparison.Ordinal)
                || weapon.StartsWith("Staff", StringComparison.Ordinal) || weapon.StartsWith("AxeBerzerkr", StringComparison.Ordinal) || weapon == "KnifeSkollAndHati";
        }
        internal static int Slot(string prefab)
        {
            // -1 marks "no slot". SameSlot never treats it as equal, so an empty name never
            // replaces anything.
            if (string.IsNullOrEmpty(prefab)) { return -1; }
            // Check the dynamic resolver first so mod-added gear keeps its type even when the prefab
            // name uses a different naming style.
            if (DynamicSlotResolver != null)
            {
                int dynamicSlot = DynamicSlotResolver(prefab);
                // A negative answer from the resolver means unknown, so the name-prefix rules
                // below still get a chance.
                if (dynamicSlot >= 0) { return dynamicSlot; }
            }

            if (prefab.StartsWith("Helmet", StringComparison.Ordinal)) { return (int)PieceSlot.Helmet; }
            if (prefab.StartsWith("Cape", StringComparison.Ordinal)) { return (int)PieceSlot.Cape; }
            if (prefab.StartsWith("Shield", StringComparison.Ordinal)) { return (int)PieceSlot.Shield; }
            if (prefab.StartsWith("Arrow", StringComparison.Ordinal) || prefab.StartsWith("Bolt", StringComparison.Ordinal)) { return (int)PieceSlot.Ammo; }
            // The case-insensitive match also catches names spelled with lowercase "legs". Any
            // "Armor" name without Legs or Greaves counts as chest.
            if (prefab.StartsWith("Armor", StringComparison.Ordinal)) { return prefab.IndexOf("Legs", StringComparison.OrdinalIgnoreCase) >= 0 || prefab.IndexOf("Greaves", StringComparison.OrdinalIgnoreCase) >= 0 ? (int)PieceSlot.Legs : (int)PieceSlot.Chest; }
            // Anything not matched above, including every weapon name, maps to slot 0.
            return 0;
        }

        // ---------------- Armour tables per weight class (rows = stages) ----------------
        private static readonly string[][] HeavyHelmets = new[] { new[] { "HelmetBronze" }, new[] { "HelmetBronze" }, new[] { "HelmetIron", "HelmetBronze" }, new[] { "HelmetIron" }, new[] { "HelmetDrake", "HelmetIron" }, new[] { "HelmetPadded", "HelmetDrake" }, new[] { "HelmetCarapace", "HelmetPadded" }, new[] { "HelmetFlametal", "HelmetCarapace" } };
        private static readonly string[][] HeavyChests = new[] { new[] { "ArmorBronzeChest" }, new[] { "ArmorBronzeChest" }, new[] { "ArmorIronChest", "ArmorBronzeChest" }, new[] { "ArmorIronChest" }, new[] { "ArmorWolfChest", "ArmorIronChest" }, new[] { "ArmorPaddedCuirass", "ArmorWolfChest" }, new[] { "ArmorCarapaceChest", "ArmorPaddedCuirass" }, new[] { "ArmorFlametalChest", "ArmorCarapaceChest" } };
        private static readonly string[][] HeavyLegs = new[] { new[] { "ArmorBronzeLegs" }, new[] { "ArmorBronzeLegs" }, new[] { "ArmorIronLegs", "ArmorBronzeLegs" }, new[] { "ArmorIronLegs" }, new[] { "ArmorWolfLegs", "ArmorIronLegs" }, new[] { "ArmorPaddedGreaves", "ArmorWolfLegs" }, new[] { "ArmorCarapaceLegs", "ArmorPaddedGreaves" }, new[] { "ArmorFlametalLegs", "ArmorCarapaceLegs" } };
        private static readonly string[][] MediumHelmets = new[] { new[] { "HelmetTrollLeather", "HelmetBronze" }, new[] { "HelmetTrollLeather", "HelmetBronze" }, new[] { "HelmetRoot", "HelmetBronze" }, new[] { "HelmetRoot", "HelmetIron", "HelmetDrake" }, new[] { "HelmetFenring", "HelmetDrake" }, new[] { "HelmetPadded", "HelmetDrake" }, new[] { "HelmetCarapace", "HelmetFenring", "HelmetMage" }, new[] { "HelmetAshlandsMediumHood", "HelmetCarapace" } };
        private static readonly string[][] MediumChests = new[] { new[] { "ArmorTrollLeatherChest", "ArmorBronzeChest" }, new[] { "ArmorTrollLeatherChest", "ArmorBronzeChest" }, new[] { "ArmorRootChest", "ArmorBronzeChest" }, new[] { "ArmorRootChest", "ArmorIronChest", "ArmorWolfChest" }, new[] { "ArmorFenringChest", "ArmorWolfChest" }, new[] { "ArmorPaddedCuirass", "ArmorWolfChest" }, new[] { "ArmorCarapaceChest", "ArmorFenringChest", "ArmorMageChest" }, new[] { "ArmorAshlandsMediumChest", "ArmorCarapaceChest" } };
        private static readonly string[][] MediumLegs = new[] { new[] { "ArmorTrollLeatherLegs", "ArmorBronzeLegs" }, new[] { "ArmorTrollLeatherLegs", "ArmorBronzeLegs" }, new[] { "ArmorRootLegs", "ArmorBronzeLegs" }, new[] { "ArmorRootLegs", "ArmorIronLegs", "ArmorWolfLegs" }, new[] { "ArmorFenringLegs", "ArmorWolfLegs" }, new[] { "ArmorPaddedGreaves", "ArmorWolfLegs" }, new[] { "ArmorCarapaceLegs", "ArmorFenringLegs", "ArmorMageLegs" }, new[] { "ArmorAshlandsMediumlegs", "ArmorCarapaceLegs" } };
        private static readonly string[][] MageHelmets = new[] { new[] { "HelmetTrollLeather" }, new[] { "HelmetTrollLeather", "HelmetRoot" }, new[] { "HelmetRoot" }, new[] { "HelmetRoot", "HelmetFenring" }, new[] { "HelmetFenring" }, new[] { "HelmetMage" }, new[] { "HelmetMage" }, new[] { "HelmetMage_Ashlands", "HelmetMage" } };
        private static readonly string[][] MageChests = new[] { new[] { "ArmorTrollLeatherChest" }, new[] { "ArmorTrollLeatherChest", "ArmorRootChest" }, new[] { "ArmorRootChest" }, new[] { "ArmorRootChest", "ArmorFenringChest" }, new[] { "ArmorFenringChest" }, new[] { "ArmorMageChest" }, new[] { "ArmorMageChest" }, new[] { "ArmorMageChest_Ashlands", "ArmorMageChest" } };
        private static readonly string[][] MageLegs = new[] { new[] { "ArmorTrollLeatherLegs" }, new[] { "ArmorTrollLeatherLegs", "ArmorRootLegs" }, new[] { "ArmorRootLegs" }, new[] { "ArmorRootLegs", "ArmorFenringLegs" }, new[] { "ArmorFenringLegs" }, new[] { "ArmorMageLegs" }, new[] { "ArmorMageLegs" }, new[] { "ArmorMageLegs_Ashlands", "ArmorMageLegs" } };

        // Per-stage armour lists seeded from the base tables; runtime-found gear may be added to them
        internal static readonly List<string>[] DynHeavyHelmets = InitLists(HeavyHelmets);
        /// <summary>
        /// Static initialisers run in textual order, so these InitLists calls rely on the base
        /// armour tables above being assigned first. Moving them above those tables would pass
        /// null.
        /// </summary>
        internal static readonly List<string>[] DynHeavyChests = InitLists(HeavyChests);
        internal static readonly List<string>[] DynHeavyLegs = InitLists(HeavyLegs);
        internal static readonly List<string>[] DynMediumHelmets = InitLists(MediumHelmets);
        internal static readonly List<string>[] DynMediumChests = InitLists(MediumChests);
        internal static readonly List<string>[] DynMediumLegs = InitLists(MediumLegs);
        internal static readonly List<string>[] DynMageHelmets = InitLists(MageHelmets);
        internal static readonly List<string>[] DynMageChests = InitLists(MageChests);
        internal static readonly List<string>[] DynMageLegs = InitLists(MageLegs);

        // ---------------- capes per combat style (rows = stages) ----------------
        // Swordsman: linen & trollhide early, wolf and Lox later, Asksvin and Ash at the top
        private static readonly string[][] SwordsmanCapes = new[] { new[] { "CapeLinen", "CapeTrollHide" }, new[] { "CapeTrollHide", "CapeLinen" }, new[] { "CapeTrollHide", "CapeLinen" }, new[] { "CapeWolf", "CapeLinen", "CapeTrollHide" }, new[] { "CapeWolf", "CapeLox" }, new[] { "CapeLox", "CapeWolf" }, new[] { "CapeAsksvin", "CapeLox", "CapeWolf" }, new[] { "CapeAsh", "CapeAsksvin", "CapeLox" } };
        // Tank: linen & trollhide early, then Lox / wolf, Ash at the top
        private static readonly string[][] TankCapes = new[] { new[] { "CapeLinen", "CapeTrollHide" }, new[] { "CapeTrollHide", "CapeLinen" }, new[] { "CapeTrollHide", "CapeLox", "CapeLinen" }, new[] { "CapeLox", "CapeWolf" }, new[] { "CapeWolf", "CapeLox" }, new[] { "CapeLox", "CapeWolf" }, new[] { "CapeLox", "CapeAsh" }, new[] { "CapeAsh", "CapeLox" } };
        // Mage: linen throughout, feather capes in the late stages
        private static readonly string[][] MageCapes = new[] { new[] { "CapeLinen", "CapeTrollHide" }, new[] { "CapeLinen", "CapeTrollHide" }, new[] { "CapeLinen", "CapeTrollHide" }, new[] { "CapeLinen", "CapeTrollHide" }, new[] { "CapeLinen", "CapeWolf" }, new[] { "CapeLinen", "CapeFeather" }, new[] { "CapeFeather", "CapeLinen" }, new[] { "CapeFeather", "CapeLinen" } };
        // Healer: white linen, feather as an option in the last stages
        private static readonly string[][] HealerCapes = new[] { new[] { "CapeLinen" }, new[] { "CapeLinen" }, new[] { "CapeLinen" }, new[] { "CapeLinen" }, new[] { "CapeLinen" }, new[] { "CapeLinen" }, new[] { "CapeLinen", "CapeFeather" }, new[] { "CapeLinen", "CapeFeather" } };
        // Archer: trollhide early, wolf mid, feather / Asksvin late
        private static readonly string[][] ArcherCapes = new[] { new[] { "CapeTrollHide", "CapeLinen" }, new[] { "CapeTrollHide", "CapeLinen" }, new[] { "CapeTrollHide", "CapeLinen" }, new[] { "CapeTrollHide", "CapeWolf" }, new[] { "CapeWolf", "CapeTrollHide" }, new[] { "CapeWolf", "CapeFeather" }, new[] { "CapeFeather", "CapeAsksvin" }, new[] { "CapeFeather", "CapeAsksvin" } };

        private static readonly string[] DefaultRags = { "SwordBronze", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs" };
    }
}
