using UnityEngine;

namespace PRIRONOR.Foundation.Npc;

/// <summary>Marks an NPC prefab that has already received the player body.</summary>
internal sealed class NpcPlayerBodyMarker : MonoBehaviour
{
}
