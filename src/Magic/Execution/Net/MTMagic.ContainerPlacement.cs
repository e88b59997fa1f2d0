/*
 * Relays a container's new position and rotation from its owner to other peers. Commit runs only
 * on the container's owner and packs the caster, target, origin, destination, rotation and the
 * container ZDO's stored generation into one routed message. Each receiver checks packet size,
 * finite values, ownership, the piece's creator and distances. It then applies the move only if
 * the generation is newer than the one in that object's ContainerPlacementReceipt.
 */
using System;
using HarmonyLib;
using PRIRONOR.Magic.Execution.Utility;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Net {
    /// <summary>Nonce-sequenced transformed container relay.</summary>
    internal static class ContainerPlacementRpc {
        private const string Endpoint = "MT_Magic_ContainerPlacement_v1";
        private static ZRoutedRpc _router;

        /// <summary>
        /// Registers once per router instance, so repeated calls do nothing and a new session
        /// registers again.
        /// </summary>
        internal static void Initialize() {
            if (ZRoutedRpc.instance == null || _router == ZRoutedRpc.instance) return;
            _router = ZRoutedRpc.instance;
            _router.Register<ZPackage>(Endpoint, Receive);
        }

        internal static void Commit(Player caster, ZNetView view,
                Vector3 origin, Vector3 destination, Quaternion rotation) {
            Initialize();
            if (_router == null || !view.IsOwner()) return;
            ZPackage packet = new ZPackage();
            packet.Write(caster.GetZDOID());
            packet.Write(view.GetZDO().m_uid);
            packet.Write(origin);
            packet.Write(destination);
            packet.Write(rotation);
            // The generation is only read here; receivers need it to be positive and rising.
            packet.Write(view.GetZDO().GetLong(
                "MT.Magic.ContainerHandling.Generation", 0L));
            _router.InvokeRoutedRPC(0L, Endpoint, packet);
        }

        private static void Receive(long sender, ZPackage packet) {
            // Oversized packets are dropped before any reading, as are messages from this peer's
            // own session.
            if (packet == null || packet.Size() > 160
                    || ZNetScene.instance == null
                    || (ZDOMan.instance != null && sender
                        == ZDOMan.GetSessionID())) return;
            // Any exception while reading a malformed packet is swallowed, and the container stays
            // where it is.
            try {
                ZDOID casterId = packet.ReadZDOID();
                ZDOID targetId = packet.ReadZDOID();
                Vector3 origin = packet.ReadVector3();
                Vector3 destination = packet.ReadVector3();
                Quaternion rotation = packet.ReadQuaternion();
                long generation = packet.ReadLong();
                // Moves longer than 16 m are refused; e.g. (0,0,0) to (10,0,12) has squared length
                // 244, under 256, so it passes.
                if (!Finite(origin) || !Finite(destination)
                        || !Finite(rotation.x) || !Finite(rotation.y)
                        || !Finite(rotation.z) || !Finite(rotation.w)
                        || (destination - origin).sqrMagnitude > 16f * 16f
                        || generation <= 0L) return;
                GameObject caster = ZNetScene.instance.FindInstance(casterId);
                GameObject target = ZNetScene.instance.FindInstance(targetId);
                Player player = caster != null ? caster.GetComponent<Player>() : null;
                ZNetView casterView = caster != null ? caster.GetComponent<ZNetView>() : null;
                ZNetView view = target != null ? target.GetComponent<ZNetView>() : null;
                Container container = target != null ? target.GetComponent<Container>() : null;
                Piece piece = target != null ? target.GetComponent<Piece>() : null;
                // The sender must own both the caster's and the container's ZDO, the caster must
                // have built the piece, and the caster must be within 8 m of the destination.
                if (player == null || casterView == null || !casterView.IsValid()
                        || casterView.GetZDO().GetOwner() != sender
                        || container == null || piece == null
                        || view == null || !view.IsValid()
                        || view.GetZDO().GetOwner() != sender
                        || piece.GetCreator() != player.GetPlayerID()
                        || (player.transform.position - destination).sqrMagnitude
                            > 8f * 8f) return;
                ContainerPlacementReceipt receipt = container
                    .GetComponent<ContainerPlacementReceipt>()
                    ?? container.gameObject.AddComponent<ContainerPlacementReceipt>();
                // Example: once generation 7 is applied, a delayed 6 or a repeated 7 is ignored.
                if (generation <= receipt.Generation) return;
                receipt.Generation = generation;
                container.transform.SetPositionAndRotation(destination, rotation);
            } catch (Exception) { }
        }

        private static bool Finite(Vector3 value) => Finite(value.x) && Finite(value.y)
            && Finite(value.z);
        private static bool Finite(float value) => !float.IsNaN(value)
            && !float.IsInfinity(value);
    }

    /// <summary>Receiver-local container transform sequence barrier.</summary>
    internal sealed class ContainerPlacementReceipt : MonoBehaviour {
        /// <summary>
        /// Highest generation applied on this peer; it starts at 0, so any positive generation
        /// passes the first time.
        /// </summary>
        internal long Generation;
    }
}
