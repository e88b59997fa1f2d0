/*
 * Lets the local player talk to a living guard. Hovering shows the guard's name with a use prompt,
 * and interacting pops a floating chat line above the guard. Greeting returns the join-board text
 * for players who are not enrolled, and otherwise a salute built from the player's rank letter.
 */
using PRIRONOR.Guild.Kernel;
using PRIRONOR.Guild.Localization;
using UnityEngine;
namespace PRIRONOR.Guild.Guards
{
    /// <summary>
    /// 守衛的交互與對白
    /// </summary>
    public sealed class GuildGuardInteraction : MonoBehaviour, Interactable, Hoverable
    {
        private Humanoid _humanoid;
        private void Awake() => _humanoid = GetComponent<Humanoid>();

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses, characters other than the local player, and a dead player are all
            // refused before anything is shown.
            if (hold || !(user is Player player) || player != Player.m_localPlayer || player.IsDead()) return false;
            if (_humanoid == null || _humanoid.IsDead()) return false;
            Chat.instance?.SetNpcText(gameObject, Vector3.up * 2f, 20f, 8f, GetHoverName(), Tr.Get("guard_join_board"), false);
            return true;
        }

        internal string Greeting(Player player)
        {
            if (MTGuildPlugin.Current == null || !MTGuildPlugin.Current.Membership.IsEnrolled(player)) return Tr.Get("guard_join_board");
            int rank = 0;
            if (MTGuildPlugin.Current != null) MTGuildPlugin.Current.TryGetRank(player, out rank);
            // Ranks 1 to 6 map to E up to S, so rank 4 yields B; 0 and anything outside that range
            // fall back to F.
            string r = rank == 6 ? "S" : rank == 5 ? "A" : rank == 4 ? "B" : rank == 3 ? "C" : rank == 2 ? "D" : rank == 1 ? "E" : "F";
            return string.Format(Tr.Get("guard_salute"), r);
        }

        // 無需實作裝備穿戴
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public string GetHoverName() => _humanoid != null && !string.IsNullOrEmpty(_humanoid.m_name) ? _humanoid.m_name : Tr.Get("guild_guard_infantry");
        public string GetHoverText()
        {
            string n = GetHoverName();
            string ar = Tr.Get("guard_talk");
            string s = n + "\n[<color=yellow><b>$KEY_Use</b></color>] " + ar;
            // The $KEY_Use token is only resolved when a Localization instance exists; otherwise
            // the text is returned unlocalized.
            if (global::Localization.instance == null) return s;
            return global::Localization.instance.Localize(s);
        }
        public float GetHoverOffset() => 1.5f;
    }
}
