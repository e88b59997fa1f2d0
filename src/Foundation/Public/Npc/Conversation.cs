/*
 * Declares NPC vital kinds and conversation contracts: providers register with the service at an
 * integer order and get an IDisposable back, and the service offers the same Collect, taking a
 * caller's option list, and Greeting calls.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Npc
{
	public enum NpcVitalKind
	{
		Stamina,
		Mana,
		Touki
	}

	public interface IConversationProvider
	{
		void Collect(Character npc, Player player, List<ConversationOption> options);
		string Greeting(Character npc, Player player);
	}

	public interface IConversationService
	{
		IDisposable Register(IConversationProvider provider, int order);
		void Collect(Character npc, Player player, List<ConversationOption> options);
		string Greeting(Character npc, Player player);
	}
}
