/*
 * Replicates each player's Bastion state, a fraction and an end time plus an optional sound cue,
 * from the owning client to other clients. The owner bumps a revision counter, writes it with the
 * end time and fraction into the player's ZDO, and broadcasts the same values by RPC. Receivers
 * accept only packets from the current ZDO owner that carry a newer revision. On Start or
 * re-enable, non-owners read the ZDO directly. Both paths end in Present, which creates a
 * FistBastionVisual once a positive duration appears, and a Harmony postfix on Player.Awake
 * attaches the component to every player.
 */
using HarmonyLib;
using Jotunn.Managers;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Sword;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Fists
{
    internal sealed class FistBastionNetwork : MonoBehaviour
    {
        const string Rpc = "MT_Weapons_FistBastion_v1";
        /// <summary>
        /// ZDO keys are hashed with GetStableHashCode so every client derives the same ints.
        /// </summary>
        static readonly int Until = "PRIRONOR.Weapons.FistBastion.Until".GetStableHashCode();
        static readonly int Fraction = "PRIRONOR.Weapons.FistBastion.Fraction".GetStableHashCode();
        static readonly int Revision = "PRIRONOR.Weapons.FistBastion.Revision".GetStableHashCode();
        Player _player;
        ZNetView _view;
        /// <summary>
        /// Highest revision already presented; it is tied to _owner and reset when a different
        /// owner starts sending.
        /// </summary>
        long _seen;
        long _owner;
        bool _registered;
        FistBastionVisual _visual;

        /// <summary>
        /// Only the owner of a valid view with the RPC registered may publish; Publish returns
        /// silently otherwise.
        /// </summary>
        internal bool Ready => isActiveAndEnabled && _registered && _view != null && _view.IsValid() && _view.IsOwner() && ZNet.instance != null;
        internal ushort AuthorityRevision => _view != null && _view.IsValid() ? _view.GetZDO().OwnerRevision : (ushort)0;

        /// <summary>
        /// Register runs here and again in Start because the view may not yet be valid during
        /// Awake.
        /// </summary>
        void Awake() { _player = GetComponent<Player>(); _view = GetComponent<ZNetView>(); Register(); }

        void Start()
        {
            Register();
            if (_view == null || !_view.IsValid()) return;
            _owner = _view.GetZDO().GetOwner();
            _seen = _view.GetZDO().GetLong(Revision, 0);
            // The owner starts by publishing a cleared state (fraction 0, no end time), while
            // other clients adopt what the ZDO already holds.
            if (_view.IsOwner()) Publish(0f, 0f, 0);
            else Present(_view.GetZDO().GetFloat(Fraction, 0f), _view.GetZDO().GetLong(Until, 0), 0);
        }

        void Register()
        {
            if (_registered || _view == null || !_view.IsValid()) return;
            _view.Register<ZPackage>(Rpc, Receive);
            _registered = true;
        }

        void OnEnable()
        {
            if (!_registered || _view == null || !_view.IsValid()) return;
            if (_view.IsOwner()) Publish(0f, 0f, 0);
            else
            {
                _owner = _view.GetZDO().GetOwner();
                _seen = _view.GetZDO().GetLong(Revision, 0);
                Present(_view.GetZDO().GetFloat(Fraction, 0f), _view.GetZDO().GetLong(Until, 0), 0);
            }
        }

        internal void Publish(float fraction, float seconds, int sound)
        {
            // Out-of-range input is dropped, not clamped: fraction must be 0–1, seconds 0–12, and
            // sound 0–4.
            if (!Ready || !FistBastionRules.Finite(fraction) || !FistBastionRules.Finite(seconds) ||
                fraction < 0f || fraction > 1f || seconds < 0f || seconds > 12f || sound < 0 || sound > 4) return;
            ZDO zdo = _view.GetZDO();
            // The revision continues from the value stored in the ZDO, so it keeps rising across
            // owners instead of restarting.
            long revision = zdo.GetLong(Revision, 0) + 1;
            // The end time is absolute network time in milliseconds, and 0 means inactive.
            // Example: network time 100.5 s plus 8 s gives 108500.
            long until = seconds > 0f ? (long)((ZNet.instance.GetTimeSeconds() + seconds) * 1000.0) : 0;
            zdo.Set(Revision, revision); zdo.Set(Until, until); zdo.Set(Fraction, fraction);
            // The owner presents locally and records the revision as seen, so any copy of this RPC
            // that comes back here fails Receive's revision check.
            _owner = zdo.GetOwner(); _seen = revision; Present(fraction, until, sound);
            ZPackage package = new ZPackage();
            package.Write(revision); package.Write(until); package.Write(fraction); package.Write(sound);
            _view.InvokeRPC(ZNetView.Everybody, Rpc, package);
        }

        void Receive(long sender, ZPackage packet)
        {
            if (!isActiveAndEnabled || _view == null || !_view.IsValid() || ZNet.instance == null || sender != _view.GetZDO().GetOwner() ||
                packet == null || packet.Size() != 24) return;
            long revision = packet.ReadLong(), until = packet.ReadLong();
            float fraction = packet.ReadSingle();
            int sound = packet.ReadInt();
            if (!FistBastionRules.Finite(fraction) || fraction < 0f || fraction > 1f || revision <= 0 || sound < 0 || sound > 4) return;
            // When the owner changes, the seen revision resets so the new owner's first packet is
            // accepted regardless of the previous count.
            if (_owner != sender) { _owner = sender; _seen = 0; }
            if (revision <= _seen) return;
            _seen = revision;
            Present(fraction, until, sound);
        }

        void Present(float fraction, long until, int sound)
        {
            if (!isActiveAndEnabled || _player == null || ZNet.instance == null || GUIManager.IsHeadless()) return;
            float duration = FistBastionRules.Remaining(until, ZNet.instance.GetTimeSeconds());
            // The visual is created only for a positive duration. Once it exists it receives every
            // later state, including ones with zero duration.
            if (_visual == null && duration > 0f) _visual = gameObject.AddComponent<FistBastionVisual>();
            _visual?.State(_player, fraction, duration, sound);
        }

        void OnDisable()
        {
            MTSwordPlugin plugin = MTSwordPlugin.Current; SwordPlayerSession session = plugin?.Session;
            // Disabling the local player's component cancels that player's Bastion through the
            // session before the visual is hidden.
            if (session != null && session.Player == _player) session.Fists.Bastion.Cancel();
            if (_visual != null) _visual.Hide();
        }

        void OnDestroy()
        {
            // Shares the OnDisable cleanup, then unregisters the RPC so the handler is not left
            // registered for this view.
            OnDisable();
            if (_registered && _view != null) _view.Unregister(Rpc);
            _registered = false;
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class FistBastionNetworkRegistration
    {
        static void Postfix(Player __instance)
        {
            // The check keeps repeated Awake calls from stacking a second component.
            if (__instance.GetComponent<FistBastionNetwork>() == null) __instance.gameObject.AddComponent<FistBastionNetwork>();
        }
    }
}
