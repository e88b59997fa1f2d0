/*
 * Shows a parchment sheet, tied to a world anchor, where the local player joins the guild or
 * supplies a missing member name; the result goes to a callback the caller gives. Open checks its
 * inputs, takes a focus token and records the player, anchor, store and enrollment state. Update
 * closes the sheet when that player is gone, dead or replaced, is more than 6 units from the
 * anchor, or an inventory, menu or console is visible. OnGUI draws the sheet on each GUI event and
 * sends the action button or the Enter key to Confirm. Confirm re-checks the player and distance
 * before asking the store to enroll, and on success it closes the sheet before running the
 * callback.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Guild.Localization;
using PRIRONOR.Guild.Missions;
using PRIRONOR.Guild.Persistence;
using PRIRONOR.Shared.UI;
using UnityEngine;

namespace PRIRONOR.Guild.UI
{
    /// <summary>
    /// One sheet for guild enrollment. It does not repair an unreadable
    /// membership save: in that state it only shows a warning.
    /// </summary>
    internal sealed class GuildEnrollmentWindow : MonoBehaviour, IModWindow
    {
        const float Width = 470f;
        const float Height = 390f;
        const float MaximumDistance = 6f;
        const string NameControl = "MTGuildEnrollmentName";

        /// <summary>
        /// Every key passed to Text must be in this list. RefreshLabels fills the dictionary only
        /// from these keys, and the dictionary indexer throws for any other key.
        /// </summary>
        static readonly string[] LabelKeys =
        {
            "guild_enrollment_cancel", "guild_enrollment_complete_intro",
            "guild_enrollment_fee", "guild_enrollment_free", "guild_enrollment_hint",
            "guild_enrollment_intro", "guild_enrollment_join", "guild_enrollment_name",
            "guild_enrollment_rank", "guild_enrollment_save_name",
            "guild_enrollment_title", "guild_enrollment_unreadable"
        };
        readonly Dictionary<string, string> _labels =
            new Dictionary<string, string>(StringComparer.Ordinal);

        IFocusToken _focus;
        GuildMembershipStore _store;
        Action<Player, Transform> _onEnrolled;
        Transform _anchor;
        long _playerId;
        string _name = string.Empty;
        string _message = string.Empty;
        bool _open;
        bool _focusName;
        /// <summary>
        /// Frame number of the last Confirm that got past its guard; -1 lets the first call
        /// through.
        /// </summary>
        int _lastConfirmFrame = -1;
        /// <summary>
        /// Text revision the cached labels were read at. Update compares it against
        /// GuildUiText.Revision to reload them after a change.
        /// </summary>
        int _revision = -1;
        GuildEnrollmentState _state;

        internal bool Open(Player player, Transform anchor, GuildMembershipStore store,
                           Action<Player, Transform> onEnrolled)
        {
            if (player == null || anchor == null || store == null ||
                !MTFoundationPlugin.TryGetFocus(out var focus))
            {
                return false;
            }

            // Drops any focus token, anchor and callback left from an earlier opening before the
            // new ones are stored.
            Close(FocusCloseReason.UserDismissed);
            RefreshLabels();
            _store = store;
            _anchor = anchor;
            _onEnrolled = onEnrolled;
            _playerId = player.GetPlayerID();
            _state = store.State(player);
            _name = string.Empty;
            // For an unreadable save, this warning and the Cancel button are all the sheet offers.
            _message = _state == GuildEnrollmentState.Unreadable ? Text("guild_enrollment_unreadable") : string.Empty;
            _focusName = true;
            _focus = focus.Acquire(this);
            // Acquiring may not give an active token. In that case the sheet is closed again and
            // Open reports false.
            _open = _focus != null && _focus.IsActive;
            if (!_open)
            {
                Close(FocusCloseReason.PluginDisabled);
            }
            return _open;
        }

        public void Close(FocusCloseReason reason)
        {
            // Only the focus token, anchor and callback are cleared. The store, player ID, typed
            // name and state stay until the next Open overwrites them.
            _open = false;
            _focus?.Dispose();
            _focus = null;
            _anchor = null;
            _onEnrolled = null;
        }

        void OnDisable()
        {
            Close(FocusCloseReason.PluginDisabled);
        }

        void OnDestroy()
        {
            Close(FocusCloseReason.PluginDisabled);
        }

        void Update()
        {
            if (!_open)
            {
                return;
            }

            if (_revision != GuildUiText.Revision)
            {
                RefreshLabels();
            }
            Player player = Player.m_localPlayer;
            // The distance is compared as squared lengths, so with MaximumDistance 6 the sheet
            // closes once the squared distance passes 36.
            if (player == null || player.IsDead() || player.GetPlayerID() != _playerId ||
                _anchor == null ||
                (player.transform.position - _anchor.position).sqrMagnitude >
                    MaximumDistance * MaximumDistance ||
                InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible())
            {
                Close(FocusCloseReason.UserDismissed);
            }
        }

        void OnGUI()
        {
            if (!_open)
            {
                return;
            }
            // When the shared escape handler takes this event, nothing is drawn for it.
            if (MTFoundationPlugin.HandleWindowEscapeEvent())
            {
                return;
            }

            Event e = Event.current;
            bool confirmKey = e.type == EventType.KeyDown &&
                              (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter);
            int oldDepth = GUI.depth;
            try
            {
                // The raised depth applies only to this sheet. The finally block restores the
                // caller's depth, even when a button returns early or a draw call throws.
                GUI.depth = -50;
                float layoutScale = ParchmentUi.Px(Width, 1f);
                float layoutHeight = ParchmentUi.Px(Height, 1f);
                float scale = ParchmentUi.Scale(layoutScale, layoutHeight);
                Rect panel = ParchmentUi.Window(ParchmentUi.Centered(layoutScale, layoutHeight, scale), scale);
                float y = panel.y + ParchmentUi.Header(panel, scale, null, Text("guild_enrollment_title"), null);
                float footerHeight = ParchmentUi.Px(66f, scale);
                Rect body = ParchmentUi.Panel(new Rect(panel.x, y, panel.width,
                    panel.yMax - y - footerHeight), scale);
                Rect sheet = ParchmentUi.Sheet(body, scale);
                float rowY = sheet.y;
                bool unreadable = _state == GuildEnrollmentState.Unreadable;

                // Only a new member is shown a fee; a member completing a
                // missing name is shown as free.
                if (!unreadable)
                {
                    ParchmentUi.Paragraph(ref rowY, sheet,
                        Text(_state == GuildEnrollmentState.MemberNeedsName ? "guild_enrollment_complete_intro" : "guild_enrollment_intro"),
                        ParchmentText.Sheet, scale);
                    DrawNameField(ref rowY, sheet, scale);
                    float lineHeight = ParchmentUi.Px(22f, scale);
                    float half = sheet.width * 0.5f;
                    if (_state == GuildEnrollmentState.NotMember)
                    {
                        ParchmentUi.Write(new Rect(sheet.x, rowY, half, lineHeight), Text("guild_enrollment_rank"), ParchmentText.Soft, scale, TextAnchor.MiddleLeft);
                        ParchmentUi.Write(new Rect(sheet.x + half, rowY, half, lineHeight), "F", ParchmentText.Sheet, scale, TextAnchor.MiddleLeft);
                        rowY += lineHeight;
                        ParchmentUi.Write(new Rect(sheet.x, rowY, half, lineHeight), Text("guild_enrollment_fee"), ParchmentText.Soft, scale, TextAnchor.MiddleLeft);
                        ParchmentUi.Gold(new Rect(sheet.x + half, rowY, half, lineHeight), 20, ParchmentText.Sheet, scale, TextAnchor.MiddleLeft);
                        rowY += lineHeight;
                    }
                    else
                    {
                        ParchmentUi.Write(new Rect(sheet.x, rowY, half, lineHeight), Text("guild_enrollment_fee"), ParchmentText.Soft, scale, TextAnchor.MiddleLeft);
                        ParchmentUi.Write(new Rect(sheet.x + half, rowY, half, lineHeight), Text("guild_enrollment_free"), ParchmentText.Sheet, scale, TextAnchor.MiddleLeft);
                        rowY += lineHeight;
                    }
                }
                // The message is either the unreadable warning or the store's refusal notice. It
                // fills the rest of the sheet below the rows.
                if (!string.IsNullOrEmpty(_message))
                {
                    ParchmentUi.Write(new Rect(sheet.x, rowY + ParchmentUi.Px(4f, scale), sheet.width,
                        sheet.yMax - rowY - ParchmentUi.Px(4f, scale)), _message, ParchmentText.Warning, scale,
                        TextAnchor.UpperLeft, true);
                }

                float buttonY = panel.yMax - footerHeight + ParchmentUi.Px(8f, scale);
                // Both buttons share this cursor. It starts at the panel's right edge and is
                // passed by reference to each ButtonRight call.
                float cursor = panel.xMax;
                if (ParchmentUi.ButtonRight(ref cursor, buttonY, Text("guild_enrollment_cancel"), scale, CommonUiIcon.Back))
                {
                    // Returning straight after Close skips the rest of the sheet for this event.
                    Close(FocusCloseReason.UserDismissed);
                    return;
                }
                if (!unreadable)
                {
                    string action = Text(_state == GuildEnrollmentState.MemberNeedsName
                        ? "guild_enrollment_save_name"
                        : "guild_enrollment_join");
                    // Enter or keypad Enter confirms the same way the button does, but only while
                    // the save is readable. The key event is consumed when it is used.
                    if (ParchmentUi.ButtonRight(ref cursor, buttonY, action, scale, CommonUiIcon.Contract) || confirmKey)
                    {
                        if (confirmKey)
                        {
                            e.Use();
                        }
                        Confirm();
                        // A successful Confirm closes the sheet, so drawing stops here. A refusal
                        // keeps the sheet open and shows the notice.
                        if (!_open)
                        {
                            return;
                        }
                    }
                }
                ParchmentUi.Write(new Rect(panel.x, panel.yMax - ParchmentUi.Px(16f, scale), panel.width,
                    ParchmentUi.Px(16f, scale)), Text("guild_enrollment_hint"), ParchmentText.Footer, scale,
                    TextAnchor.MiddleCenter);
            }
            finally
            {
                GUI.depth = oldDepth;
            }
        }

        void DrawNameField(ref float y, Rect sheet, float s)
        {
            float labelHeight = ParchmentUi.Px(22f, s);
            float fieldHeight = ParchmentUi.Px(28f, s);
            ParchmentUi.Write(new Rect(sheet.x, y, sheet.width, labelHeight),
                Text("guild_enrollment_name"), ParchmentText.Soft, s, TextAnchor.MiddleLeft);
            y += labelHeight;
            Rect field = new Rect(sheet.x, y, sheet.width, fieldHeight);
            ParchmentUi.Box(field, ParchmentPalette.BarBack, ParchmentPalette.SheetBorder, ParchmentUi.Line(s), ParchmentUi.Px(3f, s));
            string edited = ParchmentUi.SheetTextField(field, NameControl, _name, 40, s);
            // Any edit clears the previous notice, so a stale refusal does not stay under a
            // changed name.
            if (!string.Equals(edited, _name, StringComparison.Ordinal))
            {
                _name = edited;
                _message = string.Empty;
            }
            // Focus is requested once, on the first Repaint after Open, because _focusName is
            // cleared right after.
            if (_focusName && Event.current.type == EventType.Repaint)
            {
                GUI.FocusControl(NameControl);
                _focusName = false;
            }
            y += fieldHeight + ParchmentUi.Px(8f, s);
        }

        void RefreshLabels()
        {
            for (int i = 0; i < LabelKeys.Length; i++)
            {
                _labels[LabelKeys[i]] = Tr.Get(LabelKeys[i]);
            }
            _revision = GuildUiText.Revision;
        }

        string Text(string key)
        {
            return _labels[key];
        }

        void Confirm()
        {
            // OnGUI runs once per GUI event, which can be several times in a frame, so a click and
            // an Enter key could both reach Confirm in one frame. Only the first gets past this
            // guard.
            if (_lastConfirmFrame == Time.frameCount)
            {
                return;
            }
            _lastConfirmFrame = Time.frameCount;
            Player player = Player.m_localPlayer;
            // The player, store and distance are checked again because they may have changed since
            // the last Update.
            if (player == null || player.GetPlayerID() != _playerId || _store == null ||
                _anchor == null ||
                (player.transform.position - _anchor.position).sqrMagnitude >
                    MaximumDistance * MaximumDistance)
            {
                return;
            }
            if (!_store.TryEnroll(player, _name, out string notice))
            {
                _message = notice;
                // The state is re-read after a refusal. If the save has become unreadable, the
                // form is hidden on the next draw.
                _state = _store.State(player);
                return;
            }

            // The anchor and callback are copied first because Close clears both fields.
            Transform anchor = _anchor;
            Action<Player, Transform> onEnrolled = _onEnrolled;
            Close(FocusCloseReason.UserDismissed);
            if (!string.IsNullOrEmpty(notice))
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, notice);
            }
            // The callback runs only after the sheet is closed and any notice is shown.
            onEnrolled?.Invoke(player, anchor);
        }
    }
}
