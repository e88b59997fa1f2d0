/*
 * Thunder technique kinds and their visual looks.
 */
using Jotunn.Managers;
using PRIRONOR.Weapons.Progression;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs.Thunder
{
    internal enum ThunderKind
    {
        Rod = 0,
        Cage = 1,
        Faraday = 2,
        Clap = 3,
        Spark = 4
    }

    internal enum ThunderLook
    {
        Stop,
        /// <summary>
        /// None is an alias of Stop, both zero, and Arc follows at one, so a switch cannot list
        /// both Stop and None as cases.
        /// </summary>
        None = Stop,
        Arc,
        Bolt,
        Stake,
        Link,
        Positive,
        Negative,
        Charge,
        Fissures,
        Sonic,
        Burst,
        Residual,
        Gravity,
        GravityLink
    }
}
