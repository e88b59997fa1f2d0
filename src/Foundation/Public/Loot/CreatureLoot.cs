/*
 * A central hook for creature loot. Contributors run in registration order on every resolution and
 * may add rewards, edit drops or suppress rewards. One policy at a time may then take over
 * resolution, and it also adjusts the native level. When no policy takes over, each offered reward
 * is rolled against its chance. Every registration returns a lease whose disposal removes it.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Loot
{
    public static class CreatureLoot
    {
        /// <summary>
        /// One lease type serves both kinds: a null Policy marks a contributor and a non-null one
        /// marks the policy.
        /// </summary>
        private sealed class Lease : IDisposable
        {
            internal readonly Action<CreatureLootContext> Contribute;
            internal readonly ICreatureLootPolicy Policy;
            private bool _disposed;

            internal Lease(Action<CreatureLootContext> contribute, ICreatureLootPolicy policy)
            {
                Contribute = contribute;
                Policy = policy;
            }

            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                // A second Dispose does nothing. A policy lease clears the slot only while it is
                // still the current policy, so disposing a replaced policy leaves the newer one in
                // place.
                if (Policy == null) Contributors.Remove(this);
                else if (ReferenceEquals(_policy, this)) _policy = null;
            }
        }

        private static readonly List<Lease> Contributors = new List<Lease>();
        private static Lease _policy;

        public static IDisposable Register(Action<CreatureLootContext> contribute)
        {
            if (contribute == null) throw new ArgumentNullException("contribute");
            var lease = new Lease(contribute, null);
            Contributors.Add(lease);
            return lease;
        }

        public static IDisposable RegisterPolicy(ICreatureLootPolicy policy)
        {
            if (policy == null) throw new ArgumentNullException("policy");
            // A new policy replaces the current one without disposing it.
            return _policy = new Lease(null, policy);
        }

        internal static int NativeLevel(Character character)
        {
            var level = character.GetLevel();
            // The policy receives the character's own level and returns the level to use.
            return _policy == null ? level : _policy.Policy.NativeLevel(character, level);
        }

        internal static void Resolve(CreatureLootContext context)
        {
            for (var i = 0; i < Contributors.Count; i++) Contributors[i].Contribute(context);
            // Suppression by any contributor skips both the policy and the rolls.
            if (context.SuppressRewards) return;
            // A policy that returns true has handled the rewards itself; false falls through to
            // the default rolls.
            if (_policy != null && _policy.Policy.Resolve(context)) return;
            for (var i = 0; i < context.Rewards.Count; i++)
            {
                var reward = context.Rewards[i];
                // Each reward is rolled on its own, so a chance of 0.25 awards about one time in
                // four.
                if (reward.Chance > 0f && UnityEngine.Random.value < reward.Chance) context.Award(reward);
            }
        }
    }
}
