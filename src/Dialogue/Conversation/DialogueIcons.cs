/*
 * Maps action ids to a fixed set of icons and draws them, either from a 4x4 atlas texture or, for
 * Spare and Execute, from their own textures. Load fetches the textures unless the game runs
 * headless, Draw picks a texture for each icon during repaint, and Release drops the references so
 * the next Load fetches them again.
 */
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Icons;
using UnityEngine;

namespace PRIRONOR.Dialogue.Conversation;

/// <summary>
/// Values 0–15 index atlas cells in this order. Execute and Back fall outside the atlas, so Execute
/// needs its own texture and Back draws nothing, while Spare uses cell 15 when its own texture is
/// missing.
/// </summary>
internal enum DialogueIcon
{
    Talk, Ask, Hire, Trade, Follow, Guard, Wait, Rest,
    Dismiss, Goodbye, Fight, Mission, Eat, Greet, More, Spare, Execute, Back
}

internal static class DialogueIcons
{
    private static Texture2D _atlas, _spare, _execute;
    /// <summary>
    /// Case-sensitive ordinal lookup; ids not listed here are loaded as sprites by
    /// ConversationView.
    /// </summary>
    private static readonly Dictionary<string, DialogueIcon> Actions = new(System.StringComparer.Ordinal)
    {
        ["hablar"] = DialogueIcon.Talk,
        ["preguntar"] = DialogueIcon.Ask,
        ["contratar"] = DialogueIcon.Hire,
        ["comerciar"] = DialogueIcon.Trade,
        ["seguir"] = DialogueIcon.Follow,
        ["guardia"] = DialogueIcon.Guard,
        ["esperar"] = DialogueIcon.Wait,
        ["descansar"] = DialogueIcon.Rest,
        ["despedir"] = DialogueIcon.Dismiss,
        ["adios"] = DialogueIcon.Goodbye,
        ["combatir"] = DialogueIcon.Fight,
        ["mision"] = DialogueIcon.Mission,
        ["comer"] = DialogueIcon.Eat,
        ["saludar"] = DialogueIcon.Greet,
        ["mas"] = DialogueIcon.More,
        ["perdonar"] = DialogueIcon.Spare,
        ["ejecutar"] = DialogueIcon.Execute
    };

    internal static void Load()
    {
        if (_atlas == null && !Jotunn.Managers.GUIManager.IsHeadless())
            _atlas = IconService.GetIcon("dialogue_actions_atlas");
        if (!Jotunn.Managers.GUIManager.IsHeadless())
        {
            if (_spare == null) _spare = IconService.GetIcon("dialogue_spare");
            if (_execute == null) _execute = IconService.GetIcon("dialogue_execute");
        }
    }

    internal static void Release()
    {
        _atlas = null;
        _spare = null;
        _execute = null;
    }

    internal static bool TryResolve(string id, out DialogueIcon icon) =>
        Actions.TryGetValue(id, out icon);

    internal static void Draw(Rect area, DialogueIcon icon, float alpha)
    {
        // Draws only during Repaint events, so layout and input passes do no drawing.
        if (Event.current.type != EventType.Repaint) return;
        Texture2D dedicated = icon == DialogueIcon.Execute ? _execute
            : icon == DialogueIcon.Spare ? _spare : null;
        if (dedicated != null)
        {
            Color previous = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.DrawTexture(area, dedicated, ScaleMode.ScaleToFit, true);
            GUI.color = previous;
            return;
        }
        if (_atlas == null) return;
        int i = (int)icon;
        if (i < 0 || i >= 16) return;
        Color saved = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, alpha);
        // Cells run left to right and top to bottom, while texture coordinates start at the
        // bottom, so the row is 3 - i / 4. Example: Wait (6) is column 2, row 1, giving (0.5, 0.5,
        // 0.25, 0.25).
        Rect coords = new(i % 4 / 4f, (3 - i / 4) / 4f, 0.25f, 0.25f);
        GUI.DrawTextureWithTexCoords(area, _atlas, coords, true);
        GUI.color = saved;
    }
}
