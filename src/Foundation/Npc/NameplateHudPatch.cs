/*
 * Keeps at most one nameplate badge view per character. After EnemyHud.ShowHud, a character with
 * no stored view is queued on NameplateFactory. Remember, TryGetView and Forget let other code
 * store, look up and drop that view.
 */
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.Foundation.Npc
{
    [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
    internal static class NameplateHudPatch
    {
        private static readonly Dictionary<Character, NameplateBadgeView> Views =
            new Dictionary<Character, NameplateBadgeView>();

        private static void Postfix(Character c)
        {
            if (c == null || Jotunn.Managers.GUIManager.IsHeadless()) return;

            // A null stored view counts as missing, so the character is queued again.
            if (Views.TryGetValue(c, out var existing) && existing != null) return;
            NameplateFactory.Enqueue(c);
        }
        internal static void Remember(Character actor, NameplateBadgeView view) => Views[actor] = view;
        internal static bool TryGetView(Character actor, out NameplateBadgeView view) =>
            Views.TryGetValue(actor, out view) && view != null;
        internal static void Forget(Character actor, NameplateBadgeView view)
        {
            // The reference comparison stops a replaced view from removing the newer view stored
            // after it.
            if ((object)actor != null && Views.TryGetValue(actor, out var owned) && (object)owned == (object)view)
                Views.Remove(actor);
        }
    }
}
