/*
 * Immutable bar command: which bar to show, its value and maximum, and whether it pulses. The
 * default value has Kind None and is hidden.
 */
namespace PRIRONOR.Hud.Visual;

// Polecenie do paska pół-ciała — pusta przy kind == None.
internal readonly struct BodyBarState
{
    internal readonly BodyBarKind Kind;
    internal readonly float Value;
    internal readonly float Max;
    internal readonly bool Pulse;

    internal BodyBarState(BodyBarKind kind, float value, float max, bool pulse)
    {
        Kind = kind;
        Value = value;
        Max = max;
        Pulse = pulse;
    }

    internal bool Visible => Kind != BodyBarKind.None;
}
