using PRIRONOR.SevenPowers.Orsted.Visual;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Orsted
{
    /// <summary>
    /// Gives Orsted his own model through the shared power model behaviour.
    /// </summary>
    public sealed class OrstedOwnModel : PowerOwnModel { }
}
