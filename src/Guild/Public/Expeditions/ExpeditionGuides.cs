/*
 * Keeps a single registered guide provider and a list of listeners for guide facts. Register
 * replaces the provider and returns a token tied to a generation number. Disposing that token
 * clears the provider only if no later registration has happened since. Report forwards each fact
 * to every listener in the order they were added.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Guild.Public.Expeditions
{
    // Optional gameplay adapter for the expedition indicator value.
    public sealed class ExpeditionGuideLeg
    {
        public string ContractId;
        public int Generation;
        public string BoardId;
        public string DestinationId;
        public int Company;
        public long OwnerPlayerId;
        public long[] Participants;
        public Vector3 Gathering;
        public Vector3 Target;
        public bool ExactTarget;
        public bool Boss;
    }

    public static class ExpeditionGuides
    {
        private static readonly List<Action<string, int, ExpeditionGuideFact, float, float>> Listeners
            = new List<Action<string, int, ExpeditionGuideFact, float, float>>();
        private static IExpeditionGuideProvider _provider;
        private static int _generation;

        public static IExpeditionGuideProvider Provider { get { return _provider; } }

        public static IDisposable Register(IExpeditionGuideProvider provider)
        {
            if (provider == null)
                throw new ArgumentNullException("provider");
            _provider = provider;
            // For example, if A registers as generation 1 and B as generation 2, disposing A's
            // token leaves B in place.
            return new Token(++_generation);
        }

        public static void Report(string contractId, int generation, ExpeditionGuideFact fact,
            float participantDistance = -1f, float guideDistance = -1f)
        {
            // Listeners are called in order, and any distance the caller did not give arrives as
            // -1.
            for (int i = 0; i < Listeners.Count; i++)
                Listeners[i](contractId, generation, fact, participantDistance, guideDistance);
        }

        internal static void Listen(Action<string, int, ExpeditionGuideFact, float, float> listener)
        {
            // Null and duplicate listeners are ignored, so each listener is called once per
            // report.
            if (listener != null && !Listeners.Contains(listener))
                Listeners.Add(listener);
        }

        internal static void Unlisten(Action<string, int, ExpeditionGuideFact, float, float> listener)
        {
            Listeners.Remove(listener);
        }

        private sealed class Token : IDisposable
        {
            private readonly int _owner;
            private bool _disposed;

            internal Token(int owner) { _owner = owner; }

            public void Dispose()
            {
                // Disposing a token a second time does nothing.
                if (_disposed)
                    return;
                _disposed = true;
                if (_generation == _owner)
                {
                    _provider = null;
                }
            }
        }
    }
}
