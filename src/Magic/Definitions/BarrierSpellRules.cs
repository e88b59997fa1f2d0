using System;

namespace PRIRONOR.Magic.Definitions
{
    /// <summary>
    /// Valores de los hechizos de barrera: vida, peso, radio y duración de cada
    /// variante, y las fórmulas por rank de la disrupción y la piel de piedra.
    /// </summary>
    public static class BarrierSpellRules
    {
        // Barrera menor.
        public const float MinorLife = 100f;
        public const float MinorWeight = 0.8f;
        public const float MinorAllyRange = 10f;
        public const MagicRank MinorAllyRank = MagicRank.Saint;

        // Barreras de flechas, de reflejo y de grupo.
        public const float ArrowWeight = 0.8f;
        public const float ReflectWeight = 1.2f;
        public const float GroupLife = 150f;
        public const float GroupWeight = 0.6f;
        public const float GroupRadius = 8f;

        // Escudo sagrado.
        public const float SacredWeight = 1f;
        public const float SacredRadius = 6f;
        public const float SacredSeconds = 45f;

        // Fortaleza.
        public const float FortressWeight = 2f;
        public const float FortressRadius = 10f;

        // Domo de barrera.
        public const float DomeRadius = 10f;
        public const float DomeSeconds = 120f;

        // Sello.
        public const float SealRange = 25f;
        public const float SealWidth = 2f;

        // Disrupción: radio de 10 m a rank 2, +1,5 m por rank hasta +4 ranks;
        // el escudo dura 2 s + 0,25 s por rank.
        public const float DisruptionInner = 0.6f;
        public const float DisruptionShield = 100f;

        public static float DisruptionRadius(int rank)
            => 10f + 1.5f * Math.Max(0, Math.Min(4, rank - 2));

        /// <summary>
        /// Not clamped: rank 4 gives 3 s, and a negative rank shortens it.
        /// </summary>
        public static float DisruptionShieldSeconds(int rank) => 2f + 0.25f * rank;

        // Piel de piedra: base de 30 s y capacidad 300 × poder; cada rank por encima
        // de 3 suma 10 s y +50% de capacidad, hasta 3 ranks extra.
        public static int StoneSkinExtra(int rank) => Math.Max(0, Math.Min(3, rank - 3));

        public static float StoneSkinSeconds(int rank) => 30f + 10f * StoneSkinExtra(rank);

        public static float StoneSkinCapacity(int rank, float power)
            => 300f * (1f + 0.5f * StoneSkinExtra(rank)) * power;
    }
}
