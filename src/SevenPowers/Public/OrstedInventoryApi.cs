/*
 * Holds one hook through which a player gives an item to an NPC. The latest Register replaces any
 * earlier one. With none registered, Available is false, ActionLabel is null and TryGive returns
 * false.
 */
using System;
using Object = UnityEngine.Object;

namespace PRIRONOR.SevenPowers.Public
{
    public static class OrstedInventoryApi
    {
        private static Registration _current;

        public static bool Available => _current != null;
        /// <summary>
        /// Also null when the registration was made with a null label function.
        /// </summary>
        public static string ActionLabel => _current?.Label?.Invoke();

        public static bool TryGive(UnityEngine.GameObject npc, Player player, ItemDrop.ItemData item)
            => _current?.Open(npc, player, item) ?? false;

        public static IDisposable Register(Func<UnityEngine.GameObject, Player, ItemDrop.ItemData, bool> open,
            Func<string> label)
        {
            if (open == null) throw new ArgumentNullException(nameof(open));
            return _current = new Registration(open, label);
        }

        private sealed class Registration : IDisposable
        {
            internal readonly Func<UnityEngine.GameObject, Player, ItemDrop.ItemData, bool> Open;
            internal readonly Func<string> Label;
            internal Registration(Func<UnityEngine.GameObject, Player, ItemDrop.ItemData, bool> open,
                Func<string> label)
            {
                Open = open;
                Label = label;
            }

            public void Dispose()
            {
                // Disposing a replaced registration does nothing, so the newer hook stays active.
                if (ReferenceEquals(_current, this)) _current = null;
            }
        }
    }
}
