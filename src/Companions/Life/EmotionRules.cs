namespace PRIRONOR.Companions.Life
{
    // Reacciones emocionales al fallecimiento de un compañero. Sin Unity.
    internal enum Emotion { Normal, Vengeful, Mourning }

    internal static class EmotionRules
    {
        internal const float WitnessRadius = 25f;
        internal const float VengeanceSeconds = 60f;
        internal const float MourningSeconds = 45f;

        // Necesita haberlo presenciado: un compañero de cacería perdido una
        // hora atrás no desencadena nada en quien ahora camina solo hacia la
        // forja. Decidir en el momento evita el estado pendiente que se
        // atribuye a aquel compañero mucho después.
        internal static Emotion OnAllyFell(float distance)
        {
            // Only allies who fell within 25 m cause a reaction; the same distance is used to
            // decide on the spot.
            return distance <= WitnessRadius ? Emotion.Vengeful : Emotion.Normal;
        }

        // Tras pelear, la venganza se enfría y pasa al luto.
        internal static Emotion AfterFight(Emotion current)
        {
            // Only Vengeful turns into Mourning; Normal and Mourning stay as they are.
            return current == Emotion.Vengeful ? Emotion.Mourning : current;
        }

        internal static bool Expired(float until, float now)
        {
            // Inclusive: the state expires exactly at until.
            return now >= until;
        }
    }
}
