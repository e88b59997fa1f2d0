/*
 * Maps guide signals to an emote name and a localisation key. The key is built from the signal's
 * numeric enum value, so renumbering GuideSignal changes every key. Several signals share the same
 * emote, and None or unlisted values yield an empty string.
 */
namespace PRIRONOR.Companions.Travel
{
    public static class GuideSignals
    {
        public static string Emote(GuideSignal signal)
        {
            switch (signal)
            {
                case GuideSignal.Direction: return "emote_point";
                case GuideSignal.Found: return "emote_point";
                case GuideSignal.Danger: return "emote_point";
                case GuideSignal.Stop: return "emote_nonono";
                case GuideSignal.Regroup: return "emote_comehere";
                case GuideSignal.Swim: return "emote_comehere";
                case GuideSignal.Farewell: return "emote_bow";
                case GuideSignal.NeedBoat: return "emote_shrug";
                default: return string.Empty;
            }
        }

        public static string TextKey(GuideSignal signal) => signal == GuideSignal.None
            ? string.Empty
            : "guide_signal_" + ((int)signal).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
