/*
 * Grants exclusive claims on arbitrary keys. TryReserve returns a token, or null when the key is
 * null or already held. Disposing a token releases the key only if that same token still holds it,
 * so a stale token left after Clear and a new reservation cannot free another claim. Dispose
 * clears Key, so a second Dispose does nothing.
 */
namespace PRIRONOR.Companions.Life
{
    using System.Collections.Generic;

    internal static class ReservationBook
    {
        private static readonly Dictionary<object, Reservation> Held = new Dictionary<object, Reservation>();

        internal static bool IsFree(object key)
        {
            return key != null && !Held.ContainsKey(key);
        }

        internal static Reservation TryReserve(object key)
        {
            if (key == null || Held.ContainsKey(key))
            {
                return null;
            }

            Reservation token = new Reservation(key);
            Held[key] = token;
            return token;
        }

        internal static int Count => Held.Count;

        internal static void Release(Reservation token)
        {
            if (token == null || token.Key == null)
            {
                return;
            }

            if (Held.TryGetValue(token.Key, out Reservation current) && ReferenceEquals(current, token))
            {
                Held.Remove(token.Key);
            }
        }

        internal static void Clear()
        {
            Held.Clear();
        }
    }

    internal sealed class Reservation : System.IDisposable
    {
        internal object Key { get; private set; }

        internal Reservation(object key)
        {
            Key = key;
        }

        public void Dispose()
        {
            ReservationBook.Release(this);
            Key = null;
        }
    }
}
