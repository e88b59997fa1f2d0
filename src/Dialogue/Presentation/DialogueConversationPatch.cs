using HarmonyLib;
using PRIRONOR.Dialogue.Conversation;
using PRIRONOR.Dialogue.Kernel;
using PRIRONOR.Dialogue.Runtime;
using UnityEngine;

namespace PRIRONOR.Dialogue.Presentation {
  /// <summary>La tecla de interactuar sobre un personaje no hostil abre la
  /// conversación; si se abre, la interacción original no se ejecuta.</summary>
  [HarmonyPatch(typeof(Player), "Interact", typeof(GameObject), typeof(bool), typeof(bool))]
  internal static class DialogueInteractPatch {
    private static bool Prefix(Player __instance, GameObject go, bool hold, bool alt) {
      // Only the local player's plain tap opens a conversation.
      if (hold || alt || go == null || __instance != Player.m_localPlayer) return true;
      if (DialogueConfig.Enabled == null || !DialogueConfig.Enabled.Value
          || ConversationPanel.Instance == null) return true;
      // With the panel open, the interaction is swallowed so nothing else fires behind it.
      if (ConversationPanel.Instance.IsOpen) return false;
      var npc = go.GetComponentInParent<Character>();
      if (npc == null || npc is Player || npc.IsDead() || BaseAI.IsEnemy(__instance, npc)) return true;
      // Si el personaje ya ofrece una interacción propia, la conversación
      // no la sustituye por la vitalidad; solo los personajes con perfil y
      // sin acción propia la muestran.
      bool alsoVitality = !HasOwnInteraction(npc) && ProfileRecognizer.Of(npc, DialogueDirector.Selector) != null;
      // Returning false skips the original Interact, and this happens only when the panel did
      // open.
      return !ConversationPanel.Instance.TryOpen(npc, __instance, alsoVitality);
    }
    /// <summary>Cualquier Interactable que no sea el propio Character cuenta
    /// como acción propia.</summary>
    private static bool HasOwnInteraction(Character npc) {
      var interactable = npc.GetComponentInParent<Interactable>();
      return interactable != null && !(interactable is Character);
    }
  }

  /// <summary>Los emotes del jugador pasan por Player.UpdateEmote; el
  /// Postfix avisa al director cuando cambia el emote.</summary>
  [HarmonyPatch(typeof(Player), "UpdateEmote")]
  internal static class PlayerEmoteReactionPatch {
    private static readonly AccessTools.FieldRef<Player, int> EmoteId =
      AccessTools.FieldRefAccess<Player, int>("m_emoteID");
    private static void Prefix(Player __instance, out int __state) {
      // The emote id is captured before the update so the Postfix reacts only to a change.
      __state = EmoteId(__instance);
    }
    private static void Postfix(Player __instance, int __state) {
      if (__state == EmoteId(__instance)) return;
      var nview = __instance.GetComponent<ZNetView>();
      // The emote name is read from the ZDO, which needs a valid network view.
      if (nview == null || !nview.IsValid()) return;
      DialogueDirector.Instance?.ReactToEmote(__instance, nview.GetZDO().GetString(ZDOVars.s_emote, ""));
    }
  }
}
