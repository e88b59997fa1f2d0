/*
 * A provider attaches a disposable spell caster to a Humanoid, which is configured, ticked against
 * a target with a time delta, and cancellable.
 */
using System;

namespace PRIRONOR.Foundation.Public.Npc
{
	public interface INpcSpellCastingProvider
	{
		INpcSpellCaster Attach(Humanoid actor);
	}

	public interface INpcSpellCaster : IDisposable
	{
		bool Tick(Character target, int worldStage, bool offensiveMage, float dt);
		void Configure(long leaderId, int rank, bool healer, bool captain);
		bool NeedsSupport();
		void Cancel();
	}
}
