/*
 * Keeps the local player's followers with them across a teleport. A Harmony postfix on
 * Player.TeleportTo passes each successful local teleport to OnPlayerTeleportStarted, which
 * records the followers in a shared static list. Update waits until the player is neither
 * teleporting nor behind the loading screen, then checks every CheckIntervalSeconds whether the
 * player is on ground, regroups the followers there once, and resets. A Harmony prefix on
 * Character.RPC_Damage skips damage to the traveller while hidden and for a short grace after
 * reappearing. The pure timing and state checks sit in CompanionTransitionRules, apart from scene
 * objects.
 */
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Companions.Orders;
using PRIRONOR.Companions.Party;
using PRIRONOR.Companions.Public;
using PRIRONOR.Companions.Runtime;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Companions.Travel
{
    /// <summary>
    /// The live instance held in _instance carries the per-teleport state, and the static entry
    /// points do nothing while no instance exists.
    /// </summary>
    internal sealed class CompanionDungeonTransition : MonoBehaviour
    {
        /// <summary>
        /// Reflective accessor for the Hud's private loading-screen canvas group, read by
        /// IsScreenCovered.
        /// </summary>
        private static readonly AccessTools.FieldRef<global::Hud, CanvasGroup> LoadingScreen = AccessTools.FieldRefAccess<global::Hud, CanvasGroup>("m_loadingScreen");
        /// <summary>
        /// Followers captured at teleport start. The list is static and shared by whichever
        /// instance is live, and it is cleared on every reset and after a regroup.
        /// </summary>
        private static readonly List<Character> Followers = new List<Character>(8);
        private static CompanionDungeonTransition _instance;
        /// <summary>
        /// Non-null while a transition is in progress; Update returns at once while it is null.
        /// </summary>
        private Player _traveller;
        /// <summary>
        /// Unscaled time the player first became visible after the teleport, or -1 while still
        /// hidden. It drives both the damage grace and the 3-second give-up.
        /// </summary>
        private float _visibleSince = -1f;
        /// <summary>
        /// Next unscaled time Update may test CanRegroup; 0 lets the first test run on the first
        /// visible frame.
        /// </summary>
        private float _nextCheck;
        private float _startTime;

        /// <summary>
        /// Does nothing once an instance exists, even if that instance sits on a different host.
        /// </summary>
        internal static void Initialize(GameObject host)
        {
            if (host == null) return;
            // Reuse any transition component already on the host and create one otherwise.
            if (_instance == null) _instance = host.GetComponent<CompanionDungeonTransition>() ?? host.AddComponent<CompanionDungeonTransition>();
        }
        private void OnEnable() { _instance = this; }
        private void OnDisable()
        {
            ResetTransition();
            // Clears the static reference only when it points here, so a newer instance stays
            // registered.
            if (_instance == this) _instance = null;
        }

        /// Called after the game's TeleportTo succeeded for the local player: records the
        /// followers that should regroup once the player is visible again.
        internal static void OnPlayerTeleportStarted(Player player)
        {
            // A second teleport before the first finishes overwrites this state and captures the
            // followers again.
            if (player == null || player != Player.m_localPlayer) return;
            if (_instance == null) return;
            _instance._traveller = player;
            _instance._visibleSince = -1f;
            _instance._nextCheck = 0f;
            _instance._startTime = Time.unscaledTime;
            Followers.Clear();
            // Followers known to the NPC travel API come first, and the scan below only adds
            // characters not already listed.
            NpcTravelApi.Collect(player, Followers);
            long playerID = player.GetPlayerID();
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character character = all[i];
                // Skipping characters already in the list keeps each follower in it once.
                if (character == null || character.IsDead() || character == player || Followers.Contains(character)) continue;
                CompanionNpc companion = PartyRoster.Instance.Of(character);
                if (companion != null && companion.Following && companion.LeaderId == playerID) { Followers.Add(character); continue; }

                // Also include externally managed allies whose ZDO says they follow this player.
                ZNetView view = character.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo == null) continue;
                long followedPlayer = zdo.GetLong("mt_pot_lider_player_id", 0L);
                // Missing keys read as 0 and -1. Because the order must equal 1, a character
                // without these keys never qualifies.
                int order = zdo.GetInt("mt_pot_orden", -1);
                if (followedPlayer == playerID && order == 1) Followers.Add(character);
            }
        }

        /// True while the game's loading screen covers the view.
        private static bool IsScreenCovered()
        {
            global::Hud hud = global::Hud.instance;
            CanvasGroup loading = hud != null ? LoadingScreen(hud) : null;
            if (loading == null) return false;
            // Any alpha above 0.01 counts, so a screen that is still fading out keeps the player
            // covered.
            return CompanionTransitionRules.IsLoadingScreenActive(loading.gameObject.activeInHierarchy, loading.alpha);
        }

        internal static bool IsDamageProtected(Character c)
        {
            // Only the local player can be protected. Without a transition for it, protection
            // follows the game's teleporting flag alone.
            if (c == null || c != Player.m_localPlayer) return false;
            if (_instance == null || _instance._traveller != c) return c.IsTeleporting();
            // Example: if the player became visible at 100.0, a hit at 100.6 is blocked and a hit
            // at 101.0 goes through; while still hidden, every hit is blocked.
            return CompanionTransitionRules.IsProtected(
                c.IsTeleporting(),
                _instance._traveller == c,
                _instance._visibleSince,
                Time.unscaledTime);
        }

        private void Update()
        {
            Player player = _traveller;
            if (player == null) return;
            // The attempt is abandoned if the local player changed or died, or if 8 unscaled
            // seconds passed since the teleport, whether or not anyone was regrouped.
            if (player != Player.m_localPlayer || player.IsDead() || Time.unscaledTime - _startTime > CompanionTransitionRules.TransitionTimeoutSeconds) { ResetTransition(); return; }
            // Going hidden again clears the visible time, so the grace and the 3-second limit
            // restart from the next visible frame.
            if (player.IsTeleporting() || IsScreenCovered()) { _visibleSince = -1f; return; }
            if (_visibleSince < 0f) _visibleSince = Time.unscaledTime;

            if (Time.unscaledTime >= _nextCheck)
            {
                // Limits CanRegroup tests to one per 0.2 seconds.
                _nextCheck = Time.unscaledTime + CompanionTransitionRules.CheckIntervalSeconds;
                // Regrouping happens at most once per teleport, because the state is reset
                // straight after it.
                if (CompanionTransitionRules.CanRegroup(player.IsOnGround(), player.IsSwimming(), player.IsAttached(), player.IsTeleporting(), player.IsDead())) { RegroupFollowers(player); ResetTransition(); return; }
            }

            // A player who stays visible for 3 seconds without passing the check, for example
            // while swimming, leaves the followers where they are.
            if (Time.unscaledTime - _visibleSince >= 3f) ResetTransition();
        }

        private void RegroupFollowers(Player leader)
        {
            for (int i = 0; i < Followers.Count; i++)
            {
                Character f = Followers[i];
                if (f == null || f.IsDead()) continue;

                ZNetView zView = f.GetComponent<ZNetView>();
                // Claims each follower's network object that is not owned here before its position
                // is written below.
                if (zView != null && zView.IsValid() && !zView.IsOwner()) zView.ClaimOwnership();

                CompanionNpc companion = PartyRoster.Instance.Of(f);
                if (companion != null)
                {
                    // Companions regroup through their own follow order instead of being placed.
                    companion.RequestOrder(leader.GetPlayerID(), CompanionOrder.Regroup, companion.Id);
                    continue;
                }
                // The slot comes from the list index, so positions follow capture order. Skipped
                // entries still use up their index.
                PartyRules.SlotOffset(i, 2.5f, out float side, out float back);
                Vector3 p = leader.transform.position + leader.transform.right * side + leader.transform.forward * back + Vector3.up * 0.1f;
                // Reveal the follower before moving it.
                ActorConcealment.Reveal(f);
                f.transform.SetPositionAndRotation(p, leader.transform.rotation);
                Rigidbody body = f.GetComponent<Rigidbody>();
                // Zeroing the velocity stops the body from carrying its old motion into the new
                // spot.
                if (body != null) { body.position = p; body.rotation = leader.transform.rotation; body.linearVelocity = Vector3.zero; }
                // Writes the pose into the ZDO as well, so the synced state matches the moved
                // transform.
                if (zView != null && zView.IsValid()) { ZDO zdo = zView.GetZDO(); zdo.SetPosition(p); zdo.SetRotation(leader.transform.rotation); }
            }
            Followers.Clear();
        }

        /// <summary>
        /// _nextCheck and _startTime are left as they are, because OnPlayerTeleportStarted sets
        /// both again.
        /// </summary>
        private void ResetTransition()
        {
            _traveller = null;
            _visibleSince = -1f;
            Followers.Clear();
        }

    }

    /// Patches Player.TeleportTo so a successful teleport of the local player starts the transition.
    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    internal static class PlayerTeleportTransitionPatch
    {
        private static void Postfix(Player __instance, bool __result)
        {
            // A false __result means the game refused the teleport, so no transition starts.
            if (__result && __instance == Player.m_localPlayer) CompanionDungeonTransition.OnPlayerTeleportStarted(__instance);
        }
    }

    /// Blocks damage to the traveller while the transition is active.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class TransitionDamageProtectionPatch
    {
        private static bool Prefix(Character __instance)
        {
            // Returning false skips RPC_Damage entirely for a protected character.
            return !CompanionDungeonTransition.IsDamageProtected(__instance);
        }
    }

    /// Deterministic rules kept independent of Unity scene and rendering objects.
    internal static class CompanionTransitionRules
    {
        internal const float ProtectionGraceSeconds = 1f;
        internal const float TransitionTimeoutSeconds = 8f;
        internal const float CheckIntervalSeconds = 0.2f;

        /// <summary>
        /// Teleporting protects on its own. Otherwise only the traveller is protected, and only
        /// while hidden or within ProtectionGraceSeconds of becoming visible.
        /// </summary>
        internal static bool IsProtected(bool isTeleporting, bool isTravelling, float visibleSince, float now)
        {
            if (isTeleporting) return true;
            if (!isTravelling) return false;
            return visibleSince < 0f || now - visibleSince < ProtectionGraceSeconds;
        }

        internal static bool IsLoadingScreenActive(bool screenActive, float alpha)
        {
            return screenActive && alpha > 0.01f;
        }

        internal static bool CanRegroup(bool onGround, bool isSwimming, bool isAttached, bool isTeleporting, bool isDead)
        {
            return onGround && !isSwimming && !isAttached && !isTeleporting && !isDead;
        }
    }
}
