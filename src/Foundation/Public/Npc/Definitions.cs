/*
 * Declares NPC utility abilities and a caster that reports mana fraction and readiness and tries a
 * utility in a direction, each by world stage.
 */
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc
{
	public enum NpcUtility
	{
		None,
		Impulse,
		WindSteps,
		Lighten
	}

	public interface INpcUtilityCaster
	{
		float ManaFraction(int worldStage);
		bool Ready(NpcUtility utility, int worldStage);
		bool TryUse(NpcUtility utility, Vector3 direction, int worldStage);
	}
}
