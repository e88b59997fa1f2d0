/*
 * Shares propulsion effects between clients through one routed RPC carrying a player's ZDOID and a
 * kind: 0 for thrust, 1 for ejection, 2 to stop. Broadcast and Stop act locally first, then send
 * to every peer. Receive skips the local player, whose effect already ran, and applies ownership
 * checks and a per-sender rate limit. Both senders call Register, which rebinds whenever the
 * routed RPC instance changes.
 */
using PRIRONOR.ArmorMk.Equipment;
using PRIRONOR.ArmorMk.Kernel;
using Jotunn.Managers;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.ArmorMk.Visual
{
	internal static class MkPropulsionRpc
	{
		private const string Rpc = "MT_ArmorMk_Propulsion_v2";
		private static readonly Dictionary<long, float> Recent = new Dictionary<long, float>(64);
		private static ZRoutedRpc _router;

		internal static void Register()
		{
			// Registers once per ZRoutedRpc instance. A new instance clears the rate table, since
			// old senders no longer apply.
			if (ZRoutedRpc.instance == null || ZRoutedRpc.instance == _router)
			{
				return;
			}
			_router = ZRoutedRpc.instance;
			Recent.Clear();
			_router.Register<ZDOID, int>(Rpc, Receive);
		}

		internal static void Broadcast(Player player, bool eject)
		{
			Register();
			Play(player, eject);
			// Target 0 addresses every peer; the kind is encoded as 1 for ejection and 0 for
			// thrust.
			_router?.InvokeRoutedRPC(0L, Rpc, player.GetZDOID(), eject ? 1 : 0);
		}

		internal static void Stop(Player player)
		{
			MkPropulsionVisual visual = player.GetComponent<MkPropulsionVisual>();
			visual?.Stop();
			Register();
			_router?.InvokeRoutedRPC(0L, Rpc, player.GetZDOID(), 2);
		}

		/// <summary>
		/// Drops unknown kinds. It also drops messages whose player is not instantiated, is local
		/// or dead, or whose ZDO is not owned by the sender, so a peer only triggers effects on its
		/// own player. Thrust also requires an armor variant.
		/// </summary>
		private static void Receive(long sender, ZDOID id, int kind)
		{
			if (kind < 0 || kind > 2)
			{
				return;
			}
			GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
			Player player = instance != null ? instance.GetComponent<Player>() : null;
			ZNetView view = instance != null ? instance.GetComponent<ZNetView>() : null;
			if (player == null || player == Player.m_localPlayer || player.IsDead() ||
				view == null || !view.IsValid() || view.GetZDO().GetOwner() != sender ||
				kind == 0 && MkEquipment.Variant(player) == null)
			{
				return;
			}
			if (kind == 2)
			{
				player.GetComponent<MkPropulsionVisual>()?.Stop();
				return;
			}
			// Play messages from one sender within 0.5 s of its last accepted one are dropped;
			// stop messages were already handled above. Accepted at 10.0, a message at 10.3 is
			// dropped and one at 10.6 plays.
			if (Recent.TryGetValue(sender, out float recent) &&
				Time.unscaledTime - recent < 0.5f)
			{
				return;
			}
			// The table holds at most 64 senders; a new sender evicts the entry with the oldest
			// timestamp.
			if (Recent.Count >= 64 && !Recent.ContainsKey(sender))
			{
				long oldest = 0;
				float value = float.MaxValue;
				foreach (KeyValuePair<long, float> pair in Recent)
				{
					if (pair.Value < value)
					{
						oldest = pair.Key;
						value = pair.Value;
					}
				}
				Recent.Remove(oldest);
			}
			Recent[sender] = Time.unscaledTime;
			Play(player, kind == 1);
		}

		/// <summary>
		/// Skipped on headless servers; the visual component is added to the player on first use.
		/// </summary>
		private static void Play(Player player, bool eject)
		{
			if (GUIManager.IsHeadless())
			{
				return;
			}
			MkPropulsionVisual visual = player.GetComponent<MkPropulsionVisual>();
			if (visual == null)
			{
				visual = player.gameObject.AddComponent<MkPropulsionVisual>();
			}
			visual.Play(eject);
		}

		internal static void Clear()
		{
			Recent.Clear();
		}
	}
}
