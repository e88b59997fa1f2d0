using PRIRONOR.Dialogue.Presentation;
using PRIRONOR.Dialogue.Rules;
using UnityEngine;

namespace PRIRONOR.Dialogue.Net
{
    /// <summary>Broadcasts a dialogue key + tag to all peers; each shows the ones near
    /// its local player. Keys only — no assets cross the network.</summary>
    internal static class DialogueRpc
    {
        /// <summary>
        /// RPC name. It must match on every peer.
        /// </summary>
        private const string Name = "MT_DialogoDecir";

        internal static void Register()
        {
            ZRoutedRpc.instance?.Register<ZDOID, string, string, int>(Name,
                (long _, ZDOID npc, string key, string arg, int p) => Receive(_, npc, key, arg, p));
        }

        internal static void Send(ZDOID npc, string key, string arg, int priority)
        {
            if (ZRoutedRpc.instance != null)
            {
                // An empty argument is sent instead of null so every peer deserializes the same
                // string.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Name, npc, key, arg ?? string.Empty, priority);
            }
            else
            {
                Receive(0L, npc, key, arg ?? string.Empty, priority); // solo: local only
            }
        }

        private static void Receive(long sender, ZDOID npc, string key, string arg, int priority)
        {
            // Only "dialogo_" keys and "raw:" text are accepted. Other keys from peers are dropped
            // before any lookup.
            if (string.IsNullOrEmpty(key) || (!key.StartsWith("dialogo_", System.StringComparison.Ordinal) && !key.StartsWith("raw:", System.StringComparison.Ordinal)))
            {
                return;
            }
            // Per client: only the instance that exists here. (The leader filter happens
            // there, where the Character is known; the floating bubble is for everyone.)
            SpeechPresenter.Show(npc, key, DialogueRules.SanitizeArg(arg), priority);
        }
    }
}
