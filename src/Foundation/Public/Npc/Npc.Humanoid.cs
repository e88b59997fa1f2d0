/*
 * A service that applies a player or human body to an NPC prefab, each call returning a bool.
 */
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc
{
	public interface INpcHumanoidVisualService
	{
		bool ApplyPlayerBody(GameObject npcPrefab);
		bool ApplyHumanBody(GameObject npcPrefab);
	}
}
