/*
 * Runs a three-second channel for a repair action and performs the repair only if the channel
 * completes. The channel runs as a coroutine on the plugin's host. TryStart works as a toggle:
 * calling it during a channel cancels the channel through Dispose. The coroutine waits one frame,
 * then each frame advances the BowFletchingChannel with whether the player may continue, and
 * reports progress to the reticle bar. When the channel completes, it calls MasterRepair.TryRepair
 * and shows any returned reason as a localized message.
 */
using System.Collections;
using PRIRONOR.Foundation.Public;
using PRIRONOR.Weapons.Bow;
using PRIRONOR.Weapons.Localization;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Kernel;
using UnityEngine;

namespace PRIRONOR.Weapons.Utilities
{
    internal sealed class MasterRepairRuntime : System.IDisposable
    {
        private readonly SwordPlayerSession _session;
        private Coroutine _channel;
        private readonly BowFletchingChannel _state = new BowFletchingChannel(3d);
        internal bool IsChanneling { get { return _state.Active; } }
        internal float Progress { get { return _state.Progress(Time.timeAsDouble); } }
        internal MasterRepairRuntime(SwordPlayerSession session) { _session = session; }
        internal bool TryStart(out string reason)
        {
            reason = null;
            // A second press cancels the running channel. It returns true with no reason, so the
            // caller shows nothing.
            if (IsChanneling) { Dispose(); return true; }
            if (!MasterRepair.CanRepair(_session, out reason) || MTSwordPlugin.Current == null) return false;
            _state.Begin(Time.timeAsDouble);
            _channel = MTSwordPlugin.Current.StartCoroutine(Channel());
            return true;
        }

        private bool CanContinue(Player player)
        {
            // Player is a Unity object, so a destroyed player converts to false here. Dying,
            // teleporting, staggering or attacking ends the channel.
            return player
                && player.IsOwner()
                && !player.IsDead()
                && !player.IsTeleporting()
                && !player.IsStaggering()
                && !player.InAttack();
        }
        private IEnumerator Channel()
        {
            yield return null;
            var completed = false;
            while (_state.Active)
            {
                completed = _state.Advance(Time.timeAsDouble, CanContinue(_session.Player));
                // Break before Report so a finished or interrupted channel never pushes one more
                // progress value.
                if (!_state.Active)
                    break;

                ChannelReticleBar.Report(Progress, ChannelReticleBar.Repair);
                yield return null;
            }

            _channel = null;
            if (!completed)
                yield break;

            string reason;
            MasterRepair.TryRepair(_session, out reason);
            // Any reason TryRepair returns is shown, whether or not the repair took place.
            if (!string.IsNullOrEmpty(reason))
                _session.Player.Message(MessageHud.MessageType.TopLeft,
                    Tr.Get(reason));
        }
        public void Dispose()
        {
            if (_channel != null && MTSwordPlugin.Current != null)
                MTSwordPlugin.Current.StopCoroutine(_channel);
            _channel = null;
            // Runs after the coroutine is stopped, so no further Advance can reactivate the state.
            _state.Cancel();
        }
    }
}
