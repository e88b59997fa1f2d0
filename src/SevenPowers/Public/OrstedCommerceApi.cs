/*
 * Holds one hook that opens a trade with an NPC for a player. The latest Register replaces any
 * earlier one. With nothing registered, Available is false, ActionLabel is null and TryOpen
 * returns false.
 */
using System;
using Object = UnityEngine.Object;

namespace PRIRONOR.SevenPowers.Public
{
    public static class OrstedCommerceApi
    {
        private static Registration _current;

        public static bool Available => _current != null;
        public static string ActionLabel => _current?.Label?.Invoke();

        public static bool TryOpen(UnityEngine.GameObject npc, Player player) => _current?.Open(npc, player) ?? false;

        public static IDisposable Register(Func<UnityEngine.GameObject, Player, bool> open, Func<string> label)
        {
            if (open == null) throw new ArgumentNullException(nameof(open));
            return _current = new Registration(open, label);
        }

        private sealed class Registration : IDisposable
        {
            internal readonly Func<UnityEngine.GameObject, Player, bool> Open;
            internal readonly Func<string> Label;
            internal Registration(Func<UnityEngine.GameObject, Player, bool> open, Func<string> label)
            {
                Open = open; Label = label;
            }

            public void Dispose()
            {
                // Disposing a registration that was already replaced leaves the newer one in
                // place; it does not restore the older hook.
                if (ReferenceEquals(_current, this)) _current = null;
            }
        }
    }
}
