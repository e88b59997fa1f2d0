/*
 * Lets an outside shop open trades with special NPCs, and keeps a live list of which NPCs are
 * merchants. PowersMerchantIdentity marks a game object as a merchant with a kind and an
 * availability rule. It appears in LoadedMerchants while enabled and raises Added each time it is
 * published. TryOpen asks the identity whether the player may trade before handing off to the
 * registered bridge.
 */
using System;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Public
{
    /// <summary>Loja generica de mestre para terceiros.</summary>
    public static class PowersCommerceApi
    {
        private static Registration _registration;

        public static bool IsAvailable => _registration != null;

        public static IDisposable Register(IPowersCommerceBridge bridge)
        {
            if (bridge == null) throw new ArgumentNullException(nameof(bridge));
            // The latest bridge replaces any earlier one, and disposing a replaced registration
            // leaves the newer bridge in place.
            return _registration = new Registration(bridge);
        }

        public static bool TryOpen(Player player, PowersMerchantIdentity merchant)
            => merchant != null && merchant.CanTrade(player) &&
               _registration != null && _registration.Bridge.TryOpen(player, merchant);

        private sealed class Registration : IDisposable
        {
            internal readonly IPowersCommerceBridge Bridge;
            internal Registration(IPowersCommerceBridge bridge) { Bridge = bridge; }
            public void Dispose()
            {
                if (ReferenceEquals(_registration, this)) _registration = null;
            }
        }
    }

    /// <summary>Identifies a special NPC as a merchant, independent of its prefab.</summary>
    public sealed class PowersMerchantIdentity : MonoBehaviour
    {
        /// <summary>
        /// Static and shared by all identities; an entry leaves the list when its identity is
        /// disabled or destroyed.
        /// </summary>
        private static readonly System.Collections.Generic.List<PowersMerchantIdentity>
            Loaded = new System.Collections.Generic.List<PowersMerchantIdentity>();
        public static event Action<PowersMerchantIdentity> Added;
        public PowersMerchantKind Kind { get; private set; }
        private Func<Player, bool> _available;
        private Character _body;

        public static System.Collections.Generic.IReadOnlyList<PowersMerchantIdentity> LoadedMerchants => Loaded;

        public static PowersMerchantIdentity Configure(GameObject owner, PowersMerchantKind kind,
            Func<Player, bool> available)
        {
            if (owner == null || available == null) return null;
            // Reuses an existing identity, so calling again reconfigures it and raises Added
            // again.
            var identity = owner.GetComponent<PowersMerchantIdentity>() ?? owner.AddComponent<PowersMerchantIdentity>();
            identity.Kind = kind;
            identity._available = available;
            identity._body = owner.GetComponent<Character>();
            // A freshly added component runs OnEnable before _available is set, so it skips
            // publishing there and is published here instead.
            if (identity.isActiveAndEnabled) identity.Publish();
            return identity;
        }

        /// <summary>
        /// False when the owner had no Character, or when either side is dead.
        /// </summary>
        public bool CanTrade(Player player)
            => player != null && !player.IsDead() && _body != null && !_body.IsDead() &&
               _available != null && _available(player);

        private void OnEnable()
        {
            if (_available != null) Publish();
        }

        private void Publish()
        {
            if (!Loaded.Contains(this)) Loaded.Add(this);
            Added?.Invoke(this);
        }

        private void OnDisable() => Loaded.Remove(this);
        private void OnDestroy() => Loaded.Remove(this);
    }
}
