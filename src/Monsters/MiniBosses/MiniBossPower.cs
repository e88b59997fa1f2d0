/*
 * Powers a mini boss may have; None is 0 and the default.
 */
namespace PRIRONOR.Monsters.MiniBosses
{
	public enum MiniBossPower
	{
		None,
		Cleave,
		Tremor,
		Roots,
		Venom
	}
}
