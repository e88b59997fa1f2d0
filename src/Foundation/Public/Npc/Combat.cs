/*
 * Declares alert-change and combo-step values and a provider that begins and ends a directed
 * combat step.
 */
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc
{
	public enum NpcAlertChange
	{
		Keep,
		Alert,
		RaiseFlag,
		LowerFlag,
		Calm
	}
}

namespace PRIRONOR.Foundation.Public.Npc
{
	public enum NpcComboStep
	{
		Stop,
		Chain,
		Secondary,
		/// <summary>
		/// Done is an alias of Stop, value 0, so a switch cannot list both as cases.
		/// </summary>
		Done = Stop
	}

	public interface INpcCombatStepProvider
	{
		bool Begin(Character actor, Vector3 direction, float duration);
		void End(Character actor);
	}
}
