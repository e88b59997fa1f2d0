/*
 * Tactical monster settings: difficulty, intelligence, temper, creature nature and role, squad
 * orders, formations, aerial phases, species abilities and shaman powers.
 */
namespace PRIRONOR.Monsters.Tactics
{
	public enum MonsterDifficulty
	{
		Off,
		Normal,
		Hard,
		Brutal
	}

	public enum MonsterIntelligence
	{
		Vanilla,
		Tactical,
		Elite
	}

	public enum MonsterTemper
	{
		Reckless,
		Measured,
		Patient
	}

	public enum CreatureNature
	{
		Warrior,
		Heavy,
		Beast,
		Undead,
		Skulker
	}

	public enum CreatureRole
	{
		None,
		Shield,
		Archer,
		Skirmisher,
		Pack,
		Brute,
		Support,
		Aerial
	}

	/// <summary>
	/// None is declared last as 5, so default(SquadOrder) is Engage rather than None.
	/// </summary>
	public enum SquadOrder
	{
		Engage,
		HoldRing,
		HoldLine,
		Flank,
		Hesitate,
		None
	}

	public enum Formation
	{
		None,
		Encircle,
		ShieldLine,
		Flank
	}

	public enum AerialPhase
	{
		Orbit,
		Dive,
		Recover,
		Evade,
		Withdraw
	}

	public enum SpeciesAbility
	{
		None,
		Backstep,
		Berserk,
		Pursuit,
		Venom,
		Howl,
		Harden
	}

	public enum ShamanPower
	{
		None,
		Bark,
		Roots
	}
}
