/*
 * Small enums for combatant role, guild guard life goals and guild guard occupations.
 */
namespace PRIRONOR.Foundation.Public.Npc
{
	public enum NpcCombatantRole
	{
		Melee,
		Ranged
	}
}

namespace PRIRONOR.Guild.Guards
{
	internal enum GuildGuardLifeGoal
	{
		None,
		Patrol,
		Fire,
		Chat,
		Seat,
		Sleep
	}
}

namespace PRIRONOR.Guild.Guards
{
	public enum GuildGuardOccupation
	{
		Infantry,
		Archer,
		Captain,
		Master,
		/// <summary>
		/// Guard is an alias of Infantry; both are 0.
		/// </summary>
		Guard = Infantry
	}
}
