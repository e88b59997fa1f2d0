/*
 * Looks up which elemental spells a monster prefab may cast and scales their cooldown, damage and
 * spell power. For picks a profile by case-insensitive prefix match and Eligible holds back
 * elite-only profiles. Cooldown and Damage scale with what MiniBossRules.Level returns for the
 * player level, and Power turns a damage figure into a per-spell power figure.
 */
using System;
using System.Linq;
using PRIRONOR.Monsters.MiniBosses;

namespace PRIRONOR.Monsters.Tactics
{
    public static class MonsterElementalRules
    {
        public const float Range = 24f;
        public const float Warning = 1.4f;
        public const float Recovery = 1f;

        /// <summary>
        /// Returns the first profile, in array order, whose prefix starts the prefab name, so an
        /// earlier, shorter prefix would shadow a later, longer one; a null or empty prefab gives
        /// null.
        /// </summary>
        public static MonsterElementalProfile For(string prefab) => string.IsNullOrEmpty(prefab) ? null : Profiles.FirstOrDefault(x => prefab.StartsWith(x.Prefix, StringComparison.OrdinalIgnoreCase));
        public static bool Eligible(MonsterElementalProfile profile, int monsterLevel, int rank) => profile != null && (!profile.EliteOnly || monsterLevel >= 3 || rank > 0);
        public static float Cooldown(float playerLevel) => 12f - 4f * MiniBossRules.Level(playerLevel) / 100f;
        /// <summary>
        /// Example: profile damage 20, with Level giving 50 and StarsForLevel giving 1, yields 20 ×
        /// 1.4 × 1.12 = 31.36.
        /// </summary>
        public static float Damage(MonsterElementalProfile profile, float playerLevel, int monsterLevel) => profile == null ? 0 : profile.Damage * (1 + .8f * MiniBossRules.Level(playerLevel) / 100f) * (1 + .12f * MiniBossRules.StarsForLevel(monsterLevel));
        public static float Power(string spell, float damage)
        {
            // Non-positive, NaN and infinite damage all yield zero, as does any spell name not in
            // the switch; 34 damage on bola_fuego gives 2.
            if (damage <= 0 || float.IsNaN(damage) || float.IsInfinity(damage)) return 0;
            switch (spell)
            {
                case "bola_fuego": return damage / 17;
                case "lanza_hielo": return damage / 67.5f;
                case "bala_piedra": return damage / 30;
            }
            return 0;
        }
        private static readonly MonsterElementalProfile[] Profiles =
        {
            new MonsterElementalProfile("Greydwarf_Shaman", 20, false, "bola_fuego", "lanza_hielo", "bala_piedra"),
            new MonsterElementalProfile("GoblinShaman", 65, false, "bola_fuego", "lanza_hielo", "bala_piedra"),
            new MonsterElementalProfile("Fenring_Cultist", 50, false, "bola_fuego"),
            new MonsterElementalProfile("Surtling", 25, false, "bola_fuego"),
            new MonsterElementalProfile("Hatchling", 35, false, "lanza_hielo"),
            new MonsterElementalProfile("StoneGolem", 55, false, "bala_piedra"),
            new MonsterElementalProfile("Greydwarf_Elite", 25, true, "bala_piedra"),
            new MonsterElementalProfile("Charred_Mage", 75, false, "bola_fuego"),
            new MonsterElementalProfile("Charred_Warlock", 75, false, "bola_fuego")
        };
    }
}
