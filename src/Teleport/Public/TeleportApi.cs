/*
 * Public surface of the teleport feature. It holds an immutable CircleInfo type, a registry of
 * loaded circle components with added, removed and ownership events, single-owner capability slots
 * (economy, temple builder, party provider, sale authorization) and a list of follower providers
 * that allows several entries. Register fills a slot only when it is empty and returns a handle
 * whose Dispose clears the slot, but only if the same provider still holds it. Internal callers
 * use Add, Remove, Changed, ChangedDestinations and NotifyCommitted to raise the matching events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PRIRONOR.Teleport.Public
{
    /// <summary>
    /// Immutable circle description; CircleDiscovery builds these from stored records, and
    /// SaleOrder is 0 when omitted.
    /// </summary>
    public sealed class CircleInfo
    {
        public string Id { get; }
        public UnityEngine.Vector3 Position { get; }
        public UnityEngine.Quaternion Rotation { get; }
        public string Name { get; }
        public Heightmap.Biome Biome { get; }
        public bool IsWorld { get; }
        public bool IsCamp { get; }
        public CircleOwner Owner { get; }
        public long SellerId { get; }
        public long SaleOrder { get; }

        public CircleInfo(string id, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation,
            string name, Heightmap.Biome biome, bool isWorld, bool isCamp, CircleOwner owner, long sellerId,
            long saleOrder = 0)
        {
            Id = id; Position = position; Rotation = rotation; Name = name; Biome = biome;
            IsWorld = isWorld; IsCamp = isCamp; Owner = owner; SellerId = sellerId; SaleOrder = saleOrder;
        }
    }
    public static class TeleportApi
    {
        public const string CirclePrefab = "MT_PortalGremio";
        public const string AncientCirclePrefab = "MT_CirculoAntiguo";
        public const string ScrollPrefab = "MT_PergaminoGremio";

        private static ITeleportEconomy _economy;
        private static ITempleBuilder _temples;
        private static ITravelPartyProvider _party;
        /// <summary>
        /// Decides whether a seller id may sell a given circle's ZDO; only CanSell consults it.
        /// </summary>
        private static Func<long, ZDO, bool> _saleAuthorization;

        /// <summary>
        /// Exposes the live follower list typed as read-only.
        /// </summary>
        internal static IReadOnlyList<ITravelFollowerProvider> FollowerProviders
        {
            get { return Followers; }
        }
        public static event Action<Circles.TeleportCircle> CircleAdded;
        public static event Action<Circles.TeleportCircle> CircleRemoved;
        public static event Action<Circles.TeleportCircle> OwnershipChanged;
        public static event Action DestinationsChanged;
        public static event Action<long, UnityEngine.Vector3, CircleInfo, string, bool> ServerTravelCommitted;
        internal static void NotifyCommitted(long playerId, UnityEngine.Vector3 position, CircleInfo destination,
            string receipt, bool scroll)
        {
            // Arguments pass through unchanged: player id, position, destination, receipt and the
            // scroll flag.
            if (ServerTravelCommitted != null) ServerTravelCommitted(playerId, position, destination, receipt, scroll);
        }
        public static System.Collections.Generic.IReadOnlyList<Circles.TeleportCircle> LoadedCircles
        {
            get { return ReadOnly; }
        }
        public static ITeleportEconomy Economy
        {
            get { return _economy; }
        }

        public static ITempleBuilder TempleBuilder
        {
            get { return _temples; }
        }
        public static ITravelPartyProvider PartyProvider
        {
            get { return _party; }
        }
        /// <summary>
        /// Both an economy and a sale authorization must be registered; if either is missing the
        /// answer is false and the delegate is not called.
        /// </summary>
        internal static bool CanSell(long sellerId, ZDO circle)
        {
            return _economy != null && _saleAuthorization != null && _saleAuthorization(sellerId, circle);
        }

        /// <summary>
        /// Same single-owner rule as the other slots: a second registration throws until the first
        /// handle is disposed.
        /// </summary>
        public static IDisposable RegisterSaleAuthorization(Func<long, ZDO, bool> authorize)
        {
            return Register(authorize,
                fn => _saleAuthorization = fn,
                () => _saleAuthorization);
        }


        public static IDisposable RegisterPartyProvider(ITravelPartyProvider provider)
        {
            return Register(provider, p => _party = p, () => _party);
        }
        public static IDisposable RegisterEconomy(ITeleportEconomy provider)
        {
            return Register(provider, p => _economy = p, () => _economy);
        }

        public static IDisposable RegisterTempleBuilder(ITempleBuilder provider)
        {
            return Register(provider, p => _temples = p, () => _temples);
        }

        /// <summary>
        /// Several follower providers may coexist, but registering the same instance twice throws.
        /// Dispose removes it, and a repeated Dispose does nothing.
        /// </summary>
        public static IDisposable RegisterFollowers(ITravelFollowerProvider provider)
        {
            if (provider == null) throw new ArgumentNullException("provider");
            if (Followers.Contains(provider)) throw new InvalidOperationException("Follower provider already registered.");
            Followers.Add(provider);
            return new FollowerRegistration(provider);
        }

        public static IReadOnlyList<CircleInfo> GetActivated(Player player)
        {
            return Persistence.CircleDiscovery.Get(player);
        }

        public static IReadOnlyList<CircleInfo> GetWorldCircles()
        {
            return PRIRONOR.Teleport.Circles.CircleWorldSnapshot.Get();
        }

        /// <summary>
        /// The set and get lambdas let one helper serve every static slot. A null provider throws
        /// ArgumentNullException, and an occupied slot throws InvalidOperationException.
        /// </summary>
        private static IDisposable Register<T>(T provider, Action<T> set, Func<T> get) where T : class
        {
            if (provider == null) throw new ArgumentNullException("provider");
            if (get() != null) throw new InvalidOperationException("A teleport capability already has an owner.");
            set(provider);
            return new Registration<T>(provider, set, get);
        }

        /// <summary>
        /// Compares squared distances against the squared radius. With radius 5, best starts at 25;
        /// a circle 4 away (16) is taken, then one 3 away (9) replaces it. Because the test is
        /// &lt;=, equal distances go to the later circle. Returns null when none is in range.
        /// </summary>
        public static Circles.TeleportCircle FindNearest(UnityEngine.Vector3 position, float radius)
        {
            Circles.TeleportCircle nearest = null;
            float best = radius * radius;
            for (int i = 0; i < Circles.Count; i++)
            {
                var c = Circles[i];
                if (c == null) continue;
                float d = (c.transform.position - position).sqrMagnitude;
                if (d <= best) { nearest = c; best = d; }
            }
            return nearest;
        }

        /// <summary>
        /// Duplicates are ignored, so CircleAdded fires once per listed circle; Remove raises
        /// CircleRemoved only if the circle was listed.
        /// </summary>
        internal static void Add(Circles.TeleportCircle circle)
        {
            if (Circles.Contains(circle)) return;
            Circles.Add(circle);
            if (CircleAdded != null) CircleAdded(circle);
        }

        internal static void Remove(Circles.TeleportCircle circle)
        {
            if (Circles.Remove(circle) && CircleRemoved != null) CircleRemoved(circle);
        }

        internal static void Changed(Circles.TeleportCircle circle)
        {
            if (OwnershipChanged != null) OwnershipChanged(circle);
        }

        internal static void ChangedDestinations()
        {
            if (DestinationsChanged != null) DestinationsChanged();
        }

        private static readonly List<Circles.TeleportCircle> Circles = new List<Circles.TeleportCircle>();
        /// <summary>
        /// Live wrapper over Circles, so LoadedCircles shows adds and removes without copying.
        /// </summary>
        private static readonly ReadOnlyCollection<Circles.TeleportCircle> ReadOnly = Circles.AsReadOnly();
        private static readonly List<ITravelFollowerProvider> Followers = new List<ITravelFollowerProvider>();


        private sealed class FollowerRegistration : IDisposable
        {
            private ITravelFollowerProvider _provider;
            internal FollowerRegistration(ITravelFollowerProvider provider) { _provider = provider; }
            public void Dispose()
            {
                if (_provider == null) return;
                Followers.Remove(_provider);
                _provider = null;
            }
        }
        /// <summary>
        /// Dispose clears the slot only if it still holds this owner, so it never removes a later
        /// registrant. Nulling _owner makes repeated Dispose a no-op.
        /// </summary>
        private sealed class Registration<T> : IDisposable where T : class
        {
            private T _owner;
            private readonly Action<T> _set;
            private readonly Func<T> _get;
            internal Registration(T owner, Action<T> set, Func<T> get) { _owner = owner; _set = set; _get = get; }
            public void Dispose()
            {
                if (_owner == null) return;
                if (_get() == _owner) _set(null);
                _owner = null;
            }
        }
    }
}
