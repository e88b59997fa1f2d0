using System;
using System.Collections.Generic;
using PRIRONOR.Trade.Bank;
using PRIRONOR.Trade.Kernel;

namespace PRIRONOR.Trade.Public
{
    /// <summary>
    /// The bank account as other code reads it, and credits the server pays into a player's account.
    /// The ledger lives in the character's custom data, so a credit is applied by the machine that
    /// owns the character; its receipt makes a repeated credit count once.
    /// </summary>
    public static class BankApi
    {
        private const string CreditRpc = "MT_Trade_BankCredit_v1";
        private static ZRoutedRpc _router;

        public static event Action<Player> BalanceChanged;

        public static int Balance(Player player)
            => BankAccount.TryGet(player, out var ledger) ? ledger.Balance : 0;

        public static int Debt(Player player)
            => BankAccount.TryGet(player, out var ledger) ? ledger.TotalDebt : 0;

        public static bool IsOverdue(Player player)
            => BankAccount.TryGet(player, out var ledger) && ledger.IsOverdue(BankAccount.Today);

        public static void NotifyChanged(Player player)
        {
            if (player != null)
                BalanceChanged?.Invoke(player);
        }

        public static void RegisterNetwork()
        {
            var router = ZRoutedRpc.instance;
            if (router == null || ReferenceEquals(router, _router))
                return;
            router.Register<long, string, int>(CreditRpc, ReceiveCredit);
            _router = router;
        }

        public static void ResetSession()
        {
            _router = null;
        }

        /// <summary>
        /// Server only. The local character is credited at once; a remote one gets the credit sent to
        /// every peer, where only the owner of that character applies it. False when nobody can take it.
        /// </summary>
        public static bool TryCreditPlayer(long playerId, string receiptId, int amount)
        {
            if (playerId <= 0 || amount <= 0 || !BankLedger.IsReceipt(receiptId) ||
                ZNet.instance == null || !ZNet.instance.IsServer())
                return false;
            var local = Player.m_localPlayer;
            if (local != null && local.GetPlayerID() == playerId)
                return Credit(local, receiptId, amount);
            RegisterNetwork();
            if (_router == null || ZNet.instance.GetPeers().Count == 0)
                return false;
            _router.InvokeRoutedRPC(ZRoutedRpc.Everybody, CreditRpc, playerId, receiptId, amount);
            return true;
        }

        private static void ReceiveCredit(long sender, long playerId, string receiptId, int amount)
        {
            if (MTTradePlugin.Current == null || ZNet.instance == null)
                return;
            // Only the server pays into accounts.
            var server = ZNet.instance.IsServer() ? ZNet.GetUID()
                : ZNet.instance.GetServerPeer() != null ? ZNet.instance.GetServerPeer().m_uid : 0L;
            var local = Player.m_localPlayer;
            if (sender != server || server == 0L || local == null || local.GetPlayerID() != playerId)
                return;
            if (!Credit(local, receiptId, amount))
                MTTradePlugin.Log?.LogWarning("MT Trade could not credit bank receipt " + receiptId + ".");
        }

        private static bool Credit(Player player, string receiptId, int amount)
        {
            if (!BankAccount.TryGet(player, out var ledger))
                return false;
            // A receipt already on file was paid before: success without a second movement.
            if (ledger.Receipts.Contains(receiptId))
                return true;
            return ledger.TryCredit(receiptId, amount) &&
                BankAccount.Save(player, ledger, null, BankMovementKind.Credit, amount);
        }
    }

    /// <summary>Gates other plugins put on the bank counter; every registered gate must let the player in.</summary>
    public static class BankAccess
    {
        private static readonly List<Func<Player, bool>> Gates = new List<Func<Player, bool>>();

        public static IDisposable Register(Func<Player, bool> gate)
        {
            if (gate == null)
                throw new ArgumentNullException(nameof(gate));
            Gates.Add(gate);
            return new Lease(gate);
        }

        public static bool CanUse(Player player)
        {
            if (player == null)
                return false;
            foreach (var gate in Gates.ToArray())
            {
                try
                {
                    if (!gate(player))
                        return false;
                }
                catch (Exception exception)
                {
                    MTTradePlugin.Log?.LogWarning("Bank access gate failed: " + exception.GetType().Name);
                    return false;
                }
            }
            return true;
        }

        private sealed class Lease : IDisposable
        {
            private Func<Player, bool> _gate;

            internal Lease(Func<Player, bool> gate) { _gate = gate; }

            public void Dispose()
            {
                if (_gate != null)
                    Gates.Remove(_gate);
                _gate = null;
            }
        }
    }
}
