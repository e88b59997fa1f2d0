/*
 * Intent-based NPC control: providers give an intent kind, an integer priority, a CanExecute check
 * and a factory for an INpcState, and are registered per MonsterAI with a disposable handle.
 * States run Enter, then Update with a time delta returning a bool, then Exit; a controlled
 * state's Drive also returns who controls the NPC.
 */
using System;

namespace PRIRONOR.Foundation.Public.Npc
{
	public enum NpcIntentKind
	{
		None,
		Idle,
		FollowOrPatrol,
		Alert,
		SelfDefense,
		Combat,
		ForcedReturn
	}

	public interface INpcState
	{
		NpcIntentKind Kind { get; }
		void Enter(NpcContext context);
		bool Update(NpcContext context, float dt);
		void Exit(NpcContext context);
	}

	public interface INpcControlledState : INpcState
	{
		NpcControlMode Drive(NpcContext context, float deltaTime);
	}

	public interface INpcIntentCommitment
	{
		bool CanContinue(NpcContext context);
		float MinCommitSeconds { get; }
	}

	public interface INpcIntentProvider
	{
		NpcIntentKind Kind { get; }
		int Priority { get; }
		bool CanExecute(NpcContext context);
		INpcState CreateState(NpcContext context);
	}

	public interface INpcIntentSensor
	{
		void Sense(NpcContext context);
	}

	public interface INpcIntentService
	{
		IDisposable Register(MonsterAI ai, INpcIntentProvider provider);
	}
}

namespace PRIRONOR.Foundation.Public.Npc
{
	public enum NpcControlMode
	{
		Vanilla,
		Owned
	}
}
