using UnityEngine;

namespace PRIRONOR.Foundation.Npc;

/// <summary>Marks an NPC prefab that has already received the human traits.</summary>
internal sealed class NpcHumanTraitsMarker : MonoBehaviour
{
}
