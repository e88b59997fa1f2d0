/*
 * Starts the local player's circle travel once the server approves it and runs the teleport as a
 * movement operation. Request forwards to CircleNetwork.Travel only when no travel is active;
 * CircleNetwork calls Start with the receipt once the server replies. Start checks the scroll or
 * the distance to the source, reserves payment through the economy provider when no scroll is
 * used, and hands a TeleportOperation to the foundation movement service. While the operation or
 * the void presentation is active, new requests are refused.
 */
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Teleport.Items;
using PRIRONOR.Teleport.Localization;
using PRIRONOR.Teleport.Public;
using PRIRONOR.Teleport.UI;
using UnityEngine;

namespace PRIRONOR.Teleport.Travel
{
    internal static class CircleTravel
    {
        /// <summary>
        /// Token of the current movement operation, null when none was started; Cancel disposes it.
        /// </summary>
        private static IMovementToken _token;

        internal static bool IsActive => (_token != null && _token.IsActive) || VoidTravelPresentation.IsActive;

        internal static void Cancel() { _token?.Dispose(); _token = null; VoidTravelPresentation.Cancel(); }

        internal static bool Request(Player player, Circles.TeleportCircle source, CircleInfo destination, ItemDrop.ItemData scroll)
        {
            if (!TeleportPlugin.Running || IsActive || player == null || player.IsDead() || player.IsTeleporting()) return false;
            return CircleNetwork.Travel(player, source, destination, scroll);
        }

        internal static void Start(Player player, Circles.TeleportCircle source, CircleInfo destination, ItemDrop.ItemData scroll, string receipt)
        {
            ITravelPayment payment = null;
            // Without a scroll, the player must still be within 6 m of the source circle (36 =
            // 6²), checked again locally after the server reply.
            if (!TeleportPlugin.Running || player == null || player != Player.m_localPlayer ||
                player.IsDead() || player.IsTeleporting() || IsActive ||
                (scroll == null && (source == null || (source.transform.position - player.transform.position).sqrMagnitude >
                    36f)) ||
                !MTFoundationPlugin.TryGetMovement(out IMovementService movement)) return;
            Inventory inventory = player.GetInventory();
            if (scroll != null && (!TeleportScroll.Is(scroll) || inventory == null ||
                !inventory.ContainsItem(scroll) || scroll.m_stack <= 0))
            { player.Message(MessageHud.MessageType.Center, Tr.Get("tele_pergamino_no_item")); return; }
            // Payment is reserved only for travel without a scroll, keyed by the receipt; if the
            // provider refuses, its block message is shown.
            if (scroll == null && TeleportApi.Economy != null && !TeleportApi.Economy.TryReserve(player,
                player.transform.position, destination, receipt, out payment, out string block))
            { player.Message(MessageHud.MessageType.Center, block ?? Tr.Get("tele_failed")); return; }
            TeleportOperation operation = new TeleportOperation(player, destination, scroll, inventory, payment, receipt);
            // If the movement service refuses, the reservation is disposed so it is not left held.
            if (!movement.TryStart(new MovementRequest(operation, 100), out _token))
            { payment?.Dispose(); player.Message(MessageHud.MessageType.Center, Tr.Get("tele_failed")); return; }
            VoidTravelPresentation.Begin(player);
        }

        private sealed class TeleportOperation : IMovementOperation
        {
            private readonly Player _player;
            private readonly CircleInfo _destination;
            private readonly ItemDrop.ItemData _scroll;
            private readonly Inventory _inventory;
            private ITravelPayment _payment;
            private bool _accepted;
            private readonly string _receipt;
            private readonly float _started = Time.unscaledTime;

            internal TeleportOperation(Player player, CircleInfo destination, ItemDrop.ItemData scroll,
                Inventory inventory, ITravelPayment payment, string receipt)
            { _player = player; _destination = destination; _scroll = scroll; _inventory = inventory; _payment = payment; _receipt = receipt; }

            /// <summary>
            /// Returns true to keep running. Nothing happens for the first 1.4 s after
            /// construction; then scroll presence and payment validity are rechecked and the player
            /// is teleported 0.3 m above the destination. The scroll is consumed, the payment
            /// committed and the commit sent only after TeleportTo is accepted.
            /// </summary>
            public bool Step(float deltaTime)
            {
                if (_player == null || _player != Player.m_localPlayer || _player.IsDead()) return false;
                if (Time.unscaledTime - _started < 1.4f) return true;
                if (_scroll != null && (!_inventory.ContainsItem(_scroll) || _scroll.m_stack <= 0)) return false;
                ITravelPaymentValidation validation = _payment as ITravelPaymentValidation;
                if (validation != null && !validation.CanCommit) return false;
                Vector3 position = _destination.Position + Vector3.up * 0.3f;
                _accepted = _player.TeleportTo(position, _destination.Rotation, true);
                if (!_accepted) return false;
                VoidTravelPresentation.Accepted(_player);
                if (_scroll != null) _inventory.RemoveOneItem(_scroll);
                // Dispose runs even if Commit throws, and _payment is nulled so Stop does not
                // dispose it a second time.
                try { _payment?.Commit(); }
                finally { _payment?.Dispose(); _payment = null; }
                // Reports the approved travel to the server, which then notifies listeners and
                // moves followers.
                CircleTravelCommit.Send(_receipt);
                TeleportApi.PartyProvider?.OnTravelAccepted(_player, position, _destination.Rotation);
                return false;
            }

            /// <summary>
            /// On stop, any unsettled payment is released; an unaccepted trip also cancels the
            /// presentation, while an accepted one leaves it running.
            /// </summary>
            public void Stop(MovementStopReason reason)
            { _payment?.Dispose(); _payment = null; if (!_accepted) VoidTravelPresentation.Cancel(); }
        }
    }
}
