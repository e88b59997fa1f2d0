/*
 * Casting enums and input: effect outcomes, recite release and end choices, charge hum and look
 * kinds, spell gestures, second-cast kinds, cast phases and interrupts, plus an input source
 * queried for attack, anticlick, key and support state.
 */
using UnityEngine;

namespace PRIRONOR.Magic.Casting
{
    public enum CastEffectOutcome
    {
        Succeeded,
        InsufficientMana,
        NoEffect,
        InvalidRequest
    }

    public enum ReciteRelease
    {
        Continue,
        Fizzle,
        SilentFire
    }

    public enum ReciteEnd
    {
        Sustain,
        Fire,
        FireAndAwaitRelease,
        Charge
    }
}

namespace PRIRONOR.Magic.Definitions
{
    public enum ChargeHumKind { None, Stone, Fire }
    public enum ChargeLook { None, StoneBullet, StoneCannon, Fire, Ice }
}

namespace PRIRONOR.Magic.Execution.CastingPresentation
{
    internal enum SpellGesture { Launch, Raise }
}

namespace PRIRONOR.Magic.Definitions
{
    public enum SecondCastKind { None, Quick, Dual, Sustain, Uncharged }
}

namespace PRIRONOR.Magic.Casting
{
    public enum CastPhase { Idle, Charging, Channeling, Sustaining }

    public enum CastInterrupt { None, Dead, Cancelled, Interrupted }

    /// <summary>
    /// AttackHeld and AnticlickHeld take a flag selecting support input, while SupportHeld and
    /// SupportPressed are separate properties.
    /// </summary>
    internal interface ICastInput
    {
        bool Allowed { get; }
        bool AttackHeld(bool supportInput);
        bool AnticlickHeld(bool supportInput);
        bool KeyHeld(KeyCode key);
        bool SupportHeld { get; }
        bool SupportPressed { get; }
    }
}
