/*
 * Holds the pure numeric rules for NPC mages: cast range, heal sizes, power and cooldown scaling,
 * spell choice from a roll, and mana capacity and regeneration. NpcReserve is the only stateful
 * type here; it starts full and refills only through Tick.
 */
using System;

namespace PRIRONOR.Magic.Npc
{
    /// <summary>Pure tactical numbers for NPC mages, kept Unity-free.</summary>
    public static class NpcMagicRules
    {
        public const float RecitationSeconds = 1f;
        public const float RecoverySeconds = 0.8f;
        public const float WoundedHealth = 0.45f;
        public const float SingleHealShare = 0.15f;
        public const float MajorHealShare = 0.3f;
        public const float AreaHealShare = 0.2f;
        public const float SanctuaryTickShare = 0.02f;

        /// <summary>
        /// The band is inclusive, so targets closer than 4.5 or farther than 28 are out of range.
        /// </summary>
        public static bool IsInCastRange(float distance) { return distance >= 4.5f && distance <= 28f; }

        /// <summary>
        /// Returns the larger of the flat amount and share times max health, with negatives clamped
        /// to zero; flat 20, share 0.15 and max 200 give 30.
        /// </summary>
        public static float HealAmount(float flat, float share, float maxHealth)
        { return Math.Max(Math.Max(0f, flat), Math.Max(0f, share) * Math.Max(0f, maxHealth)); }

        /// <summary>
        /// The stage is clamped to 0..7, so power runs from 0.7 to 1.4; stage 3 gives 1.0.
        /// </summary>
        public static float Power(int worldStage) { return 0.7f + 0.1f * Math.Max(0, Math.Min(7, worldStage)); }

        /// <summary>
        /// The random factor is clamped to 0.8..1.3, and offensive mages get 60% of the 6-second
        /// base; an offensive mage with factor 1 waits 3.6 seconds.
        /// </summary>
        public static float Cooldown(bool offensiveMage, float randomFactor)
        { return 6f * (offensiveMage ? 0.6f : 1f) * Math.Max(RecoverySeconds, Math.Min(1.3f, randomFactor)); }

        /// <summary>Spell choice: a high-rank mage (rank >= 6, not a captain) reserves 45% of rolls
        /// for the four great spells; the remaining 55% keep the ordinary offensive spectrum.</summary>
        public static string OffensiveSpell(int worldStage, float roll, int rank, bool captain)
        {
            if (rank >= 6 && !captain && roll < WoundedHealth)
            {
                // 45% of rolls → great fire/earth spells.
                float soothing = roll / WoundedHealth;
                // soothing rescales the reserved band to 0..1; roll 0.2 gives about 0.44, which
                // picks canon_piedra from stage 4 and tormenta_fuego before it.
                if (worldStage >= 4 && soothing < 0.5f) return soothing < 0.25f ? "explosion" : "canon_piedra";
                return soothing < 0.75f ? "tormenta_fuego" : "lanzas_tierra";
            }
            // High-rank rolls from 0.45 up are stretched back onto 0..1 so the ordinary split
            // stays even; roll 0.725 becomes 0.5.
            return OffensiveSpell(worldStage, rank >= 6 && !captain ? (roll - WoundedHealth) / 0.55f : roll);
        }

        /// <summary>The four great offensive spells.</summary>
        public static bool IsGreatSpell(string id)
        { return id == "tormenta_fuego" || id == "lanzas_tierra" || id == "explosion" || id == "canon_piedra"; }

        public static string OffensiveSpell(int worldStage, float roll)
        {
            if (worldStage >= 2)
                return roll < 0.25f ? "lanza_hielo" : roll < 0.5f ? "bala_agua"
                    : roll < 0.75f ? "bala_piedra" : "bola_fuego";
            return roll < 1f / 3f ? "bala_agua" : roll < 2f / 3f ? "bala_piedra" : "bola_fuego";
        }
    }

    /// <summary>NPC mana: scales with rank and world stage and regenerates in proportion
    /// to its maximum.</summary>
    public static class NpcManaRules
    {
        public static float MaxMana(int rank, int worldStage)
        {
            // Rank is clamped to 0..6 and stage to 0..7; rank 6 at stage 7 gives 50 + 70 + 210 =
            // 330.
            return 50f + 10f * Math.Max(0, Math.Min(7, worldStage)) + 35f * Math.Max(0, Math.Min(6, rank));
        }

        /// <summary>
        /// Regeneration grows with the cap: a maximum of 330 regenerates 2 + 9.9 = 11.9 per second.
        /// </summary>
        public static float RegenPerSecond(float maxMana) { return 2f + 0.03f * Math.Max(0f, maxMana); }
    }

    /// <summary>
    /// Current stays within 0..Max, because inputs are clamped to zero and TrySpend only subtracts
    /// what is there.
    /// </summary>
    public sealed class NpcReserve
    {
        public float Max { get; private set; } public float Current { get; private set; }
        public float RegenPerSecond { get; private set; }

        public NpcReserve(float max, float regenPerSecond)
        {
            Max = Math.Max(0f, max);
            Current = Max;
            RegenPerSecond = Math.Max(0f, regenPerSecond);
        }

        public void Configure(float max, float regenPerSecond)
        {
            Max = Math.Max(0f, max);
            RegenPerSecond = Math.Max(0f, regenPerSecond);
            // Reconfiguring trims current mana to a smaller cap but never refills it, so a raised
            // cap is reached only through Tick.
            if (Current > Max) Current = Max;
        }

        public void Tick(float dt) { if (dt > 0f) Current = Math.Min(Max, Current + RegenPerSecond * dt); }
        /// <summary>
        /// Zero or negative costs are always affordable, and TrySpend leaves the pool untouched for
        /// them.
        /// </summary>
        public bool CanSpend(float cost) { return cost <= 0f || Current >= cost; }
        public bool TrySpend(float cost)
        {
            if (!CanSpend(cost)) return false;
            if (cost > 0f) Current -= cost;
            return true;
        }
    }
}
