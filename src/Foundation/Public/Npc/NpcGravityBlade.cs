/*
 * Empty marker component; DisallowMultipleComponent limits it to one per GameObject.
 */
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc;

[DisallowMultipleComponent]
public sealed class NpcGravityBlade : MonoBehaviour
{
}
