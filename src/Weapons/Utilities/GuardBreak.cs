/*
 * Water-style guard-break utility. Applying it sets the session's GuardBreakUntil to eight seconds
 * past the current time.
 */
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Kernel;
using UnityEngine;

namespace PRIRONOR.Weapons.Utilities
{
    internal sealed class GuardBreak : UtilityAbility
    {
        internal const float DurationSeconds = 8f;
        internal const float HitStagger = 3f;
        internal const float HitDamage = 1.2f;
        internal GuardBreak() : base("util_guard_break", SwordStyle.Water, 2, 15f, 14d) { }
        internal override void Apply(SwordPlayerSession session) { session.GuardBreakUntil = Time.timeAsDouble + DurationSeconds; }
    }
}
