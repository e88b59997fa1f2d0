using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc
{
    /// <summary>
    /// Marks an adventurer whose readiness to strike is judged from its bound weapon rather than
    /// from the inner attack state.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class NpcSheathedFighter : MonoBehaviour
    {
    }
}
