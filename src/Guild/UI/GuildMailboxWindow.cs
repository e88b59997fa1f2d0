/*
 * Runs the guild mailbox as an IMGUI window with four tabs: letters, a contracts note, hiring of
 * nearby characters, and buying a courier core. Open takes a focus token from the foundation
 * plugin, resets the session state, sends a welcome letter if due and selects the first letter.
 * Update closes the window once the player leaves the mailbox's range or a menu appears. Each
 * OnGUI pass lays out a header, the tabs, a content panel and a bottom bar. The close button is
 * placed first at the bar's right edge, and the active tab then adds its own button to its left
 * through the shared actionsRightX cursor. Letters come from a cached list that is refreshed only
 * by ReloadLetters, and hire candidates are rescanned at most every 1.5 seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using PRIRONOR.Guild.Localization;
using PRIRONOR.Guild.Mail;
using PRIRONOR.Guild.Models;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Shared.UI;
using UnityEngine;

namespace PRIRONOR.Guild.UI
{
    internal sealed class GuildMailboxWindow : MonoBehaviour, IModWindow
    {
        /// <summary>
        /// MaximumDistance is compared in squared form in Update, so the window closes beyond 6
        /// units, that is, a squared distance over 36.
        /// </summary>
        private const float Width = 720f, Height = 480f, MaximumDistance = 6f;
        private const float ListWidth = 210f, RowHeight = 36f;

        private IFocusToken _focus;
        private Transform _mailbox;
        private Player _player;
        private bool _open;
        private int _tab;
        private Vector2 _listScroll;
        private Vector2 _bodyScroll;
        private Texture2D _icon, _seal;
        /// <summary>
        /// -1 means no selection. DrawLettersTab then finds no match and shows the select prompt.
        /// </summary>
        private int _selectedLetterId = -1;
        private List<GuildMailRules.GuildLetter> _letters = new List<GuildMailRules.GuildLetter>();
        private string _title, _tabLetters, _tabContracts, _tabRecruit, _close;
        private string _feedbackMessage;
        private readonly List<Character> _candidates = new List<Character>();
        private int _selectedCandidate;
        /// <summary>
        /// Unscaled time at which the next candidate scan is due. Open resets it to 0, so the first
        /// recruit frame scans at once.
        /// </summary>
        private float _nextCandidateScan;
        private Vector2 _candidateScroll;
        /// <summary>
        /// Static scratch list that NpcNeighborhood.Gather fills. It is read only inside the scan
        /// block of DrawRecruitTab.
        /// </summary>
        private static readonly List<Character> RecruitNearby = new List<Character>();

        private void Awake()
        {
            CommonUiIcons.Preload();
            RefreshLabels();
            LoadTextures();
        }

        /// <summary>
        /// The tab labels are fetched once here. The supplies tab label is instead fetched on every
        /// frame in DrawTabs.
        /// </summary>
        private void RefreshLabels()
        {
            _title = Tr.Get("guild_mail_title");
            _tabLetters = Tr.Get("guild_mail_tab_letters");
            _tabContracts = Tr.Get("guild_mail_tab_contracts");
            _tabRecruit = Tr.Get("guild_mail_tab_recruit");
            _close = Tr.Get("guild_ui_back");
        }

        /// <summary>
        /// Each embedded PNG is copied fully into memory and decoded into a 2x2 placeholder
        /// texture, which LoadImage resizes to the image. A missing resource leaves the field null:
        /// the header then gets no icon and the completed seal is skipped. OnDestroy frees both
        /// textures.
        /// </summary>
        private void LoadTextures()
        {
            using (Stream stream = ModuleResources.Open(typeof(GuildMailboxWindow).Assembly, "UI/ventana_correo.png"))
            {
                if (stream != null)
                {
                    using (MemoryStream buffer = new MemoryStream())
                    {
                        stream.CopyTo(buffer);
                        _icon = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        ImageConversion.LoadImage(_icon, buffer.ToArray(), false);
                    }
                }
            }

            using (Stream stream = ModuleResources.Open(typeof(GuildMailboxWindow).Assembly, "UI/sello_completado.png"))
            {
                if (stream != null)
                {
                    using (MemoryStream buffer = new MemoryStream())
                    {
                        stream.CopyTo(buffer);
                        _seal = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        ImageConversion.LoadImage(_seal, buffer.ToArray(), false);
                    }
                }
            }
        }

        internal bool Open(Player player, Transform mailbox)
        {
            // Ends any previous session first, so its focus token is released and old references
            // are cleared even if this call then fails.
            Close(FocusCloseReason.UserDismissed);
            if (player == null || player.IsDead() || mailbox == null || !MTFoundationPlugin.TryGetFocus(out IFocusService focus))
            {
                return false;
            }

            _player = player;
            _mailbox = mailbox;
            _tab = 0;
            _listScroll = Vector2.zero;
            _bodyScroll = Vector2.zero;
            _candidateScroll = Vector2.zero;
            _candidates.Clear();
            _selectedCandidate = 0;
            _nextCandidateScan = 0f;
            _feedbackMessage = string.Empty;
            // The welcome letter is sent before the first reload so that it can appear in the
            // initial list.
            GuildMailService.SendWelcomeIfNew(player);
            ReloadLetters();
            // On open, the first letter is preselected and marked read.
            if (_letters.Count > 0)
            {
                _selectedLetterId = _letters[0].Id;
                GuildMailService.MarkAsRead(_player, _selectedLetterId);
            }
            else
            {
                _selectedLetterId = -1;
            }

            _focus = focus.Acquire(this);
            // The window counts as open only if the acquired token is active. Otherwise Close
            // disposes the token at once and Open returns false.
            _open = _focus != null && _focus.IsActive;
            if (!_open)
            {
                Close(FocusCloseReason.PluginDisabled);
            }

            return _open;
        }

        private void ReloadLetters() => _letters = GuildMailService.GetLetters(_player);

        /// <summary>
        /// Each frame while open, the session ends when the player is gone, is not the local player
        /// or is dead, when the mailbox is gone or farther than MaximumDistance, or when the game
        /// menu or inventory is visible.
        /// </summary>
        private void Update()
        {
            if (_open && (_player == null || _player != Player.m_localPlayer || _player.IsDead() ||
                          _mailbox == null || (_player.transform.position - _mailbox.position).sqrMagnitude >
                          MaximumDistance * MaximumDistance || Menu.IsVisible() || InventoryGui.IsVisible()))
            {
                Close(FocusCloseReason.UserDismissed);
            }
        }

        /// <summary>
        /// Clears _player and _mailbox so that OnGUI stops drawing, and disposes the focus token.
        /// The null-conditional call lets this run again on an already closed window.
        /// </summary>
        public void Close(FocusCloseReason reason)
        {
            _open = false;
            _focus?.Dispose();
            _focus = null;
            _player = null;
            _mailbox = null;
        }

        /// <summary>
        /// Disabling or destroying the component ends the session the same way as a plugin
        /// shutdown.
        /// </summary>
        private void OnDisable() => Close(FocusCloseReason.PluginDisabled);
        private void OnDestroy()
        {
            Close(FocusCloseReason.PluginDisabled);
            if (_icon != null) UnityEngine.Object.Destroy(_icon);
            if (_seal != null) UnityEngine.Object.Destroy(_seal);
        }

        private void OnGUI()
        {
            if (!_open || _player == null) return;
            // When the plugin's escape handler reports the event as handled, nothing is drawn this
            // frame.
            if (MTFoundationPlugin.HandleWindowEscapeEvent()) return;

            int oldDepth = GUI.depth;
            try
            {
                // Lower GUI.depth values draw on top, so -50 lifts the window above default-depth
                // GUI. The finally block restores the previous depth even if drawing throws.
                GUI.depth = -50;
                float wantedWidth = ParchmentUi.Px(Width, 1f);
                float wantedHeight = ParchmentUi.Px(Height, 1f);
                float scale = ParchmentUi.Scale(wantedWidth, wantedHeight);
                Rect window = ParchmentUi.Window(ParchmentUi.Centered(wantedWidth, wantedHeight, scale), scale);

                float y = window.y + ParchmentUi.Header(window, scale, _icon, _title, null);
                DrawTabs(window.x + ParchmentUi.Px(6f, scale), ref y, scale);

                // A scaled 34-pixel strip at the bottom is reserved for the action bar. The
                // content panel fills the space from below the tabs down to that strip.
                float actionHeight = ParchmentUi.Px(34f, scale);
                Rect content = ParchmentUi.Panel(new Rect(window.x, y, window.width, window.yMax - actionHeight - y), scale);
                Rect bottomBar = new Rect(
                    window.x,
                    window.yMax - actionHeight + ParchmentUi.Px(4f, scale),
                    window.width,
                    ParchmentUi.Px(26f, scale));

                // ButtonRight moves this cursor left past each button it places. The close button
                // takes the right edge first, and a tab's claim, delete, hire or buy button lands
                // to its left.
                float actionsRightX = bottomBar.xMax;
                if (ParchmentUi.ButtonRight(
                    ref actionsRightX,
                    bottomBar.y,
                    _close,
                    scale,
                    CommonUiIcon.Close))
                {
                    Close(FocusCloseReason.UserDismissed);
                    // Returns at once because Close has already cleared _player and _mailbox,
                    // which the tab drawers rely on.
                    return;
                }

                // The feedback width is measured from the cursor left by the close button alone,
                // because the tab buttons are placed after this text.
                if (!string.IsNullOrEmpty(_feedbackMessage))
                {
                    ParchmentUi.Write(
                        new Rect(
                            bottomBar.x,
                            bottomBar.y,
                            actionsRightX - bottomBar.x - ParchmentUi.Px(10f, scale),
                            bottomBar.height),
                        _feedbackMessage,
                        ParchmentText.Wood,
                        scale);
                }

                // Tab indices 0 to 2 have their own drawers; any other value shows supplies.
                if (_tab == 0)
                {
                    DrawLettersTab(content, bottomBar, ref actionsRightX, scale);
                }
                else if (_tab == 1)
                {
                    DrawContractsTab(content, scale);
                }
                else if (_tab == 2)
                {
                    DrawRecruitTab(content, bottomBar, ref actionsRightX, scale);
                }
                else
                {
                    DrawSuppliesTab(content, scale);
                }
            }
            finally
            {
                GUI.depth = oldDepth;
            }
        }

        /// <summary>
        /// Each Tab call advances x to the next tab position. Choosing a tab clears the feedback
        /// text, and choosing letters also reloads the list. The unread count is queried every
        /// frame, so 3 unread letters label the tab "(3)" after its name.
        /// </summary>
        private void DrawTabs(float startX, ref float y, float s)
        {
            float x = startX;
            int unread = GuildMailService.GetUnreadCount(_player);
            string letterLabel = _tabLetters + (unread > 0 ? " (" + unread.ToString(CultureInfo.InvariantCulture) + ")" : string.Empty);
            if (ParchmentUi.Tab(ref x, y, letterLabel, _tab == 0, s, CommonUiIcon.Mail))
            {
                _tab = 0;
                _feedbackMessage = string.Empty;
                ReloadLetters();
            }

            if (ParchmentUi.Tab(ref x, y, _tabContracts, _tab == 1, s, CommonUiIcon.Contract))
            {
                _tab = 1;
                _feedbackMessage = string.Empty;
            }

            if (ParchmentUi.Tab(ref x, y, _tabRecruit, _tab == 2, s, CommonUiIcon.Hire))
            {
                _tab = 2;
                _feedbackMessage = string.Empty;
            }

            if (ParchmentUi.Tab(ref x, y, Tr.Get("guild_courier_supplies"), _tab == 3, s, CommonUiIcon.Coins))
            {
                _tab = 3;
                _feedbackMessage = string.Empty;
            }

            // Moves y below the tab strip, minus ParchmentUi.Line(s), so the content panel starts
            // that much higher.
            y += ParchmentUi.Px(25f, s) - ParchmentUi.Line(s);
        }

        /// <summary>
        /// Shows the courier core: a 72-pixel icon on the left and its name and description beside
        /// it. The price row and the buy button follow below the taller of the two.
        /// </summary>
        private void DrawSuppliesTab(Rect content, float s)
        {
            content = ParchmentUi.Sheet(content, s);
            float y = content.y;
            Sprite icon = GuildPieceIcons.Load("guild_courier_core");
            float imageSize = ParchmentUi.Px(72f, s);
            if (icon != null)
            {
                GUI.DrawTexture(new Rect(content.x, y, imageSize, imageSize), icon.texture, ScaleMode.ScaleToFit);
            }

            Rect text = new Rect(
                content.x + imageSize + ParchmentUi.Px(12f, s),
                y,
                content.width - imageSize - ParchmentUi.Px(12f, s),
                content.height);
            ParchmentUi.Paragraph(ref y, text, Tr.Get("guild_courier_core_name"), ParchmentText.Sheet, s);
            ParchmentUi.Paragraph(ref y, text, Tr.Get("guild_courier_core_description"), ParchmentText.Sheet, s);
            // For example, at scale 1 with text ending 40 pixels in, the image bottom of 72 wins
            // and the recipe starts at 88.
            y = Mathf.Max(y, content.y + imageSize) + ParchmentUi.Px(16f, s);

            ParchmentUi.Paragraph(ref y, content, Tr.Get("guild_courier_recipe"), ParchmentText.Sheet, s);
            CommonUiIcons.Draw(new Rect(content.x, y, 22f * s, 22f * s), CommonUiIcon.Coins);
            ParchmentUi.Write(new Rect(content.x + 28f * s, y, 100f * s, 24f * s), "150", ParchmentText.Sheet, s);
            y += 30f * s;

            float actionsRight = content.xMax;
            if (ParchmentUi.ButtonRight(
                ref actionsRight,
                y,
                Tr.Get("guild_courier_buy"),
                s,
                CommonUiIcon.Coins))
            {
                // TryBuy's out message always replaces the feedback text, whether the purchase
                // succeeds or not.
                GuildCourierCore.TryBuy(_player, _mailbox, out _feedbackMessage);
            }
        }

        /// <summary>
        /// Splits the panel into a fixed-width letter list and a detail page. The detail page shows
        /// the selected letter's title, a scrollable body and one action in the bottom bar.
        /// </summary>
        private void DrawLettersTab(Rect content, Rect bottomBar, ref float actionsRightX, float s)
        {
            if (_letters.Count == 0)
            {
                float y = content.y;
                ParchmentUi.Paragraph(ref y, content, Tr.Get("guild_mail_empty"), ParchmentText.Sheet, s);
                return;
            }

            float listWidth = ParchmentUi.Px(ListWidth, s);
            float gap = ParchmentUi.Px(8f, s);
            Rect list = new Rect(content.x, content.y, listWidth, content.height);
            Rect detail = new Rect(
                content.x + listWidth + gap,
                content.y,
                content.width - listWidth - gap,
                content.height);

            Rect viewport = ParchmentUi.List(list, s);
            float rowHeight = ParchmentUi.Px(RowHeight, s);
            float contentHeight = _letters.Count * rowHeight;
            // When the rows are taller than the viewport, the row width shrinks by 14 scaled
            // pixels to make room for the scrollbar. For example, 10 rows at 36 pixels give 360,
            // which exceeds a 300-pixel viewport.
            float width = contentHeight > viewport.height ? viewport.width - ParchmentUi.Px(14f, s) : viewport.width;
            _listScroll = GUI.BeginScrollView(
                viewport,
                _listScroll,
                new Rect(0f, 0f, width, Mathf.Max(viewport.height, contentHeight)));
            try
            {
                for (int i = 0; i < _letters.Count; i++)
                {
                    GuildMailRules.GuildLetter letter = _letters[i];
                    Rect row = new Rect(0f, i * rowHeight, width, rowHeight);
                    string rowTitle = GuildMailService.GetLetterTitle(letter);
                    string value = letter.HasGoldToClaim ? letter.Gold.ToString(CultureInfo.InvariantCulture) : string.Empty;
                    bool selected = letter.Id == _selectedLetterId;
                    // Picks one of four sprites: letters with unclaimed gold use the gold
                    // variants, and only letters in the New state use the closed envelope.
                    Sprite iconSprite = GuildPieceIcons.Load(letter.HasGoldToClaim
                        ? (letter.State == GuildMailRules.MailState.New ? "correo_cerrada_oro" : "correo_abierta_oro")
                        : (letter.State == GuildMailRules.MailState.New ? "correo_cerrada" : "correo_abierta"));
                    // Clicking a row marks the letter read through the service, but the cached
                    // _letters is not reloaded. Row icons therefore keep their loaded state until
                    // the next reload.
                    if (ParchmentUi.Row(row, s, rowTitle, value, selected, false, iconSprite))
                    {
                        _selectedLetterId = letter.Id;
                        _bodyScroll = Vector2.zero;
                        _feedbackMessage = string.Empty;
                        GuildMailService.MarkAsRead(_player, letter.Id);
                    }
                }
            }
            finally
            {
                GUI.EndScrollView();
            }

            // The selection is found by id rather than by index, so it survives reloads while that
            // letter still exists.
            GuildMailRules.GuildLetter selectedLetter = _letters.Find(x => x.Id == _selectedLetterId);
            if (selectedLetter == null)
            {
                ParchmentUi.Write(detail, Tr.Get("guild_mail_select_prompt"), ParchmentText.Soft, s, TextAnchor.UpperLeft);
                return;
            }

            Rect page = ParchmentUi.Sheet(detail, s);
            float pageY = page.y;
            string title = GuildMailService.GetLetterTitle(selectedLetter);
            string subtitle = GuildMailService.GetLetterSubtitle(selectedLetter);
            // The completed seal marks letters that carried gold which has already been claimed.
            if (selectedLetter.Gold > 0 && !selectedLetter.HasGoldToClaim && _seal != null)
            {
                float sealSize = ParchmentUi.Px(48f, s);
                GUI.DrawTexture(
                    new Rect(page.xMax - sealSize, page.y, sealSize, sealSize),
                    _seal,
                    ScaleMode.ScaleToFit,
                    true);
            }

            ParchmentUi.SheetTitle(ref pageY, page, title, subtitle, s);

            Rect bodyPanel = new Rect(
                page.x,
                pageY,
                page.width,
                page.yMax - pageY);
            string body = GuildMailService.GetLetterBody(selectedLetter);
            // The body height is measured at the same scrollbar-reduced width used to draw it. The
            // scroll area is never shorter than the panel.
            float bodyHeight = ParchmentUi.Height(body, ParchmentText.Sheet, s, bodyPanel.width - ParchmentUi.Px(14f, s));
            _bodyScroll = GUI.BeginScrollView(
                bodyPanel,
                _bodyScroll,
                new Rect(0f, 0f, bodyPanel.width - ParchmentUi.Px(14f, s), Mathf.Max(bodyPanel.height, bodyHeight)));
            try
            {
                float inner = 0f;
                ParchmentUi.Paragraph(
                    ref inner,
                    new Rect(0f, 0f, bodyPanel.width - ParchmentUi.Px(14f, s), bodyHeight),
                    body,
                    ParchmentText.Sheet,
                    s);
            }
            finally
            {
                GUI.EndScrollView();
            }

            // While a letter still has gold to claim, only the claim button is offered, so the
            // delete button never appears for it.
            if (selectedLetter.HasGoldToClaim)
            {
                string claimLabel = Tr.Get("guild_mail_claim_button").Replace(
                    "{0}",
                    selectedLetter.Gold.ToString(CultureInfo.InvariantCulture));
                if (ParchmentUi.ButtonRight(ref actionsRightX, bottomBar.y, claimLabel, s, CommonUiIcon.Coins))
                {
                    // Both outcomes show the returned message. Only a success reloads the list, so
                    // the claimed letter's flags update while the selection is kept by id.
                    if (GuildMailService.TryClaimGold(_player, selectedLetter.Id, out string result))
                    {
                        _feedbackMessage = result;
                        ReloadLetters();
                    }
                    else
                    {
                        _feedbackMessage = result;
                    }
                }
            }
            else
            {
                string deleteLabel = Tr.Get("guild_mail_delete_button");
                if (ParchmentUi.ButtonRight(ref actionsRightX, bottomBar.y, deleteLabel, s, CommonUiIcon.Close))
                {
                    // The delete result is not checked: the list is reloaded and the selection
                    // moves to the first remaining letter, or -1 when none remain.
                    GuildMailService.TryDeleteLetter(_player, selectedLetter.Id);
                    ReloadLetters();
                    _selectedLetterId = _letters.Count > 0 ? _letters[0].Id : -1;
                    _feedbackMessage = string.Empty;
                }
            }
        }

        private void DrawContractsTab(Rect content, float s)
        {
            Rect sheet = ParchmentUi.Sheet(content, s);
            float y = sheet.y;
            ParchmentUi.SheetTitle(
                ref y,
                sheet,
                Tr.Get("guild_journal_title"),
                Tr.Get("guild_mail_home_contracts"),
                s);
            ParchmentUi.Paragraph(ref y, sheet, Tr.Get("guild_journal_intro"), ParchmentText.Sheet, s);
            ParchmentUi.Paragraph(ref y, sheet, Tr.Get("guild_journal_rank_guidance"), ParchmentText.Soft, s);
        }

        /// <summary>
        /// Lists the characters near the mailbox that the companion party service will hire, and
        /// shows the price and a sign button for the selected one. Without that service the list
        /// stays empty and only the empty-camp sheet is shown.
        /// </summary>
        private void DrawRecruitTab(Rect content, Rect bottomBar, ref float actionsRightX, float s)
        {
            if (Time.unscaledTime >= _nextCandidateScan)
            {
                _nextCandidateScan = Time.unscaledTime + 1.5f;
                _candidates.Clear();
                if (_mailbox != null && MTFoundationPlugin.TryGetCompanionParty(out ICompanionPartyService scanParty))
                {
                    Vector3 origin = _mailbox.position;
                    // Gathers within 60 units of the mailbox. Each result is then rechecked, and
                    // null or dead characters, or those past a squared distance of 3600, are
                    // skipped before CanHire is asked.
                    NpcNeighborhood.Gather(origin, 60f, RecruitNearby);
                    for (int i = 0; i < RecruitNearby.Count; i++)
                    {
                        Character character = RecruitNearby[i];
                        if (character == null || character.IsDead() ||
                            (character.transform.position - origin).sqrMagnitude > 60f * 60f)
                        {
                            continue;
                        }

                        if (scanParty.CanHire(character))
                        {
                            _candidates.Add(character);
                        }
                    }
                }
            }

            if (_candidates.Count == 0)
            {
                Rect sheet = ParchmentUi.Sheet(content, s);
                float y = sheet.y;
                ParchmentUi.SheetTitle(ref y, sheet, Tr.Get("guild_recruit_camp_title"),
                    Tr.Get("guild_recruit_camp_intro"), s);
                ParchmentUi.Paragraph(ref y, sheet, Tr.Get("guild_recruit_camp_empty"), ParchmentText.WoodSoft, s);
                ParchmentUi.Paragraph(ref y, sheet, Tr.Get("guild_compania_descanso"), ParchmentText.Soft, s);
                return;
            }

            // The list can shrink after a rescan or a hire, so the index is clamped. For example,
            // index 2 with only 1 candidate left becomes 0.
            _selectedCandidate = Mathf.Clamp(_selectedCandidate, 0, _candidates.Count - 1);
            Character selected = _candidates[_selectedCandidate];
            float listWidth = ParchmentUi.Px(ListWidth, s);
            float gap = ParchmentUi.Px(8f, s);
            Rect list = new Rect(content.x, content.y, listWidth, content.height);
            Rect detail = new Rect(content.x + listWidth + gap, content.y,
                content.width - listWidth - gap, content.height);

            Rect viewport = ParchmentUi.List(list, s);
            float rowHeight = ParchmentUi.Px(RowHeight, s);
            float contentHeight = _candidates.Count * rowHeight;
            float width = contentHeight > viewport.height ? viewport.width - ParchmentUi.Px(14f, s) : viewport.width;
            _candidateScroll = GUI.BeginScrollView(viewport, _candidateScroll,
                new Rect(0, 0, width, Mathf.Max(viewport.height, contentHeight)));
            try
            {
                for (int i = 0; i < _candidates.Count; i++)
                {
                    Character character = _candidates[i];
                    // Entries can be kept for up to 1.5 seconds between scans, and a destroyed
                    // Unity object compares equal to null, so those rows are skipped.
                    if (character == null)
                    {
                        continue;
                    }

                    Rect row = new Rect(0, i * rowHeight, width, rowHeight);
                    string name = character.GetHoverName();
                    // The distance is truncated to whole metres for display.
                    int distance = (int)Vector3.Distance(character.transform.position, _mailbox.position);
                    string value = distance.ToString(CultureInfo.InvariantCulture) + "m";
                    bool isSelected = i == _selectedCandidate;
                    if (ParchmentUi.Row(row, s, name, value, isSelected, false, null))
                    {
                        _selectedCandidate = i;
                    }
                }
            }
            finally
            {
                GUI.EndScrollView();
            }

            Rect page = ParchmentUi.Sheet(detail, s);
            float pageY = page.y;
            string candidateName = selected.GetHoverName();
            int candidateDistance = (int)Vector3.Distance(
                selected.transform.position,
                _mailbox.position);
            ParchmentUi.SheetTitle(ref pageY, page, candidateName, Tr.Get("guild_recruit_camp_title"), s);
            if (MTFoundationPlugin.TryGetCompanionParty(out ICompanionPartyService party))
            {
                int cost = party.GetHirePrice(selected);
                ParchmentUi.Paragraph(
                    ref pageY,
                    page,
                    Tr.Format("guild_recruit_cost", cost),
                    ParchmentText.Figure,
                    s);
                ParchmentUi.Paragraph(
                    ref pageY,
                    page,
                    Tr.Format("guild_recruit_distance", candidateDistance),
                    ParchmentText.Soft,
                    s);
                ParchmentUi.Paragraph(ref pageY, page,
                    Tr.Get("guild_recruit_camp_intro"), ParchmentText.Sheet, s);

                string sign = Tr.Format("guild_recruit_sign", cost);
                if (ParchmentUi.ButtonRight(ref actionsRightX, bottomBar.y, sign, s, CommonUiIcon.Hire))
                {
                    // On success the service's message is shown, or the default success text if it
                    // is empty, and the candidate is removed. The next frame's clamp then fixes
                    // the selection index.
                    if (party.TryHire(_player, selected, out string result))
                    {
                        _feedbackMessage = string.IsNullOrEmpty(result) ? Tr.Get("guild_recruit_success") : result;
                        _candidates.RemoveAt(_selectedCandidate);
                    }
                    else
                    {
                        _feedbackMessage = result;
                    }
                }
            }
        }
    }
}
