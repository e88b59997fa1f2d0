namespace PRIRONOR.Weapons.Presentation
{
    /// <summary>
    /// Reglas de la silueta que queda detrás del jugador: conserva su color completo un
    /// tiempo de lectura y después se desvanece.
    /// </summary>
    internal static class SwordSilhouetteRules
    {
        internal const float Hold = 1.05f;
        internal const float Fade = 0.45f;
        internal const float Lifetime = Hold + Fade;

        /// <summary>
        /// Non-finite input returns 0 so a bad timer hides the silhouette instead of holding it.
        /// </summary>
        internal static float Alpha(float elapsed)
        {
            if (float.IsNaN(elapsed) || float.IsInfinity(elapsed) || elapsed >= Lifetime)
                return 0f;
            if (elapsed <= Hold)
                return 1f;

            // Squared fade falls fast at first: halfway through the fade (elapsed 1.275) alpha is
            // 0.25.
            float remaining = 1f - (elapsed - Hold) / Fade;
            return remaining * remaining;
        }
    }
}
