/*
 * Hires a free adventurer companion for the local player in two steps. Hire checks availability
 * and that the player's inventory holds the price in coins, issues a Follow order and records a
 * pending entry; no gold moves yet. Each Tick call resolves the entries through HiringRules.Check.
 * Coins are taken only once the companion's leader is confirmed as the hirer, and the companion is
 * dismissed again if the coins are gone by then. The static Waiting list is shared state, and
 * IsFree rejects companions already in it, so one companion cannot be asked twice.
 */
namespace PRIRONOR.Companions.Hiring
{
    using System.Collections.Generic;
    using PRIRONOR.Companions.Localization;
    using PRIRONOR.Companions.Orders;
    using PRIRONOR.Companions.Party;
    using PRIRONOR.Companions.Runtime;
    using UnityEngine;

    internal static class HireService
    {
        /// <summary>
        /// The price is fixed when the hire is asked, so Tick charges that amount even if the wage
        /// changes meanwhile. Since comes from Time.time, so the now passed to Tick must come from
        /// the same clock.
        /// </summary>
        private struct Pending
        {
            internal CompanionNpc Companion;
            internal long PlayerId;
            internal int Price;
            internal float Since;
        }

        private static readonly List<Pending> Waiting = new List<Pending>(4);

        internal static bool IsFree(CompanionNpc c)
        {
            return c != null
                && c.Body != null
                && !c.Body.IsDead()
                && c.IsAdventurer
                && !c.Hostile
                && !c.OwnRecruitment
                && c.LeaderId == 0L
                && !IsPending(c);
        }

        internal static bool AvailableToday(CompanionNpc c)
        {
            return c != null && HiringRules.AvailableToday(c.Seed, CompanionWorld.Day());
        }

        internal static int Price(CompanionNpc c)
        {
            if (c == null || c.Backpack == null)
            {
                return 0;
            }

            return HiringRules.ContractPrice(c.Backpack.DailyWage());
        }

        internal static bool Hire(Player player, CompanionNpc c, out string message)
        {
            message = null;

            // All refusals happen before the Follow order is issued, so a refused hire sends no
            // order.
            if (player == null || player != Player.m_localPlayer || !IsFree(c))
            {
                message = Tr.Get("hire_taken");
                return false;
            }

            if (!AvailableToday(c))
            {
                message = Tr.Get("hire_busy_today");
                return false;
            }

            int price = Price(c);
            if (Backpack.Coins.Count(player.GetInventory()) < price)
            {
                message = Tr.Get("hire_no_gold", price);
                return false;
            }

            if (!CompanionCommands.Issue(c, player, CompanionOrder.Follow, out message))
            {
                return false;
            }

            Waiting.Add(new Pending { Companion = c, PlayerId = player.GetPlayerID(), Price = price, Since = Time.time });
            message = Tr.Get("hire_asking");
            return true;
        }

        private static bool IsPending(CompanionNpc c)
        {
            for (int i = 0; i < Waiting.Count; i++)
            {
                if (Waiting[i].Companion == c)
                {
                    return true;
                }
            }

            return false;
        }

        internal static void Tick(float now, Player me)
        {
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = Waiting.Count - 1; i >= 0; i--)
            {
                Pending p = Waiting[i];

                // A vanished or dead companion, no local player, or a different player counts as
                // lost at once; otherwise the leader and elapsed time decide.
                HireCheck v = p.Companion == null || p.Companion.Body == null || p.Companion.Body.IsDead() || me == null || me.GetPlayerID() != p.PlayerId
                    ? HireCheck.Lost
                    : HiringRules.Check(p.Companion.LeaderId, p.PlayerId, now - p.Since);

                if (v == HireCheck.Waiting)
                {
                    continue;
                }

                Waiting.RemoveAt(i);

                // Without a local player the entry is dropped with no message and no roster
                // change.
                if (me == null)
                {
                    continue;
                }

                if (v == HireCheck.Lost)
                {
                    if (p.Companion != null)
                    {
                        PartyRoster.Instance.Leave(me, p.Companion.Id);
                    }

                    me.Message(MessageHud.MessageType.Center, Tr.Get("hire_taken"));
                    continue;
                }

                string name = p.Companion.Body.GetHoverName();

                // Coins are taken only here, and the player may have spent them while waiting, so
                // failure dismisses the companion instead of finishing the hire.
                if (!Backpack.Coins.Remove(me.GetInventory(), p.Price))
                {
                    CompanionCommands.Issue(p.Companion, me, CompanionOrder.Dismiss, out _);
                    me.Message(MessageHud.MessageType.Center, Tr.Get("hire_no_gold", p.Price));
                    continue;
                }

                me.Message(MessageHud.MessageType.Center, Tr.Get("hire_done", name, p.Price));
                Chat.instance?.SetNpcText(p.Companion.gameObject, Vector3.up * 2.2f, 20f, 3.5f, name, Tr.Get("say_hired"), false);
            }
        }

        internal static void Clear()
        {
            Waiting.Clear();
        }
    }
}
