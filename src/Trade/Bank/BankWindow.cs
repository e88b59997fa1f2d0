/*
 * Draws and runs a modal Unity IMGUI bank window in which the local player moves coins between
 * backpack and account, takes or repays a loan, and reads recent movements. Open charges any
 * pending custody fee, saves the ledger, fills a snapshot through Refresh, takes UI focus and
 * subscribes to inventory and balance events. Close undoes all of this, and Open, Update,
 * OnDisable and OnDestroy all call it. OnGUI draws only from cached strings and numbers, sending
 * each tab to one of three page drawers. Their buttons call Operate, AskLoan, ConfirmLoan or
 * Repay, and each of these ends with a Refresh.
 */
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Shared.UI;
using PRIRONOR.Trade.Localization;
using PRIRONOR.Trade.Public;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace PRIRONOR.Trade.Bank
{
    // Single-instance bank window.
    internal sealed class BankWindow : MonoBehaviour, IModWindow
    {
        /// <summary>
        /// Set in Awake. OnDestroy clears it only while it still points at this component, so
        /// destroying an older instance does not wipe a newer one.
        /// </summary>
        internal static BankWindow Instance { get; private set; }

        /// <summary>
        /// Raw text of the quantity field, parsed only when a button acts on it. Any edit made in
        /// AmountRow also clears a pending loan confirmation and the current message.
        /// </summary>
        private string _amount = "0";
        private Transform _counter;
        private Player _player;
        private IFocusToken _focus;
        /// <summary>
        /// Gates Update and OnGUI. Open sets it true only when the focus token was acquired and
        /// reports itself active.
        /// </summary>
        private bool _open;
        /// <summary>
        /// Transient status line. When it is non-empty, OnGUI shows it instead of the overdue
        /// reminder.
        /// </summary>
        private string _message = "";
        /// <summary>
        /// Picks the warning icon and the soft wood colour for the message.
        /// </summary>
        private bool _messageIsError;
        // Snapshot of the ledger, refreshed on open, tab change, operation, loan
        // change and inventory change. Drawing reads these, never the game.
        private int _balance;
        private int _coins;
        private int _debt;
        private int _loanTotal;
        private int _loanRepaid;
        /// <summary>
        /// -1 marks "no active loan". Refresh resets it to -1 whenever the ledger has none.
        /// </summary>
        private long _dueDay = -1;
        private long _today;
        private bool _isOverdue;
        private enum Page { Account, Loan, Movements }
        private Page _page = Page.Account;
        // 0 = the borrow/repay form; otherwise the amount awaiting confirmation.
        private int _confirmAmount;
        // Indexed movement rows, built at refresh - no per-frame allocation.
        private const int MovementRows = 40;
        /// <summary>
        /// Parallel arrays: index i of each array describes the same movement. Only indices below
        /// _moveCount are filled on the latest refresh, and only those are drawn.
        /// </summary>
        private readonly string[] _moveDay = new string[MovementRows];
        private readonly string[] _moveText = new string[MovementRows];
        private readonly string[] _moveAmount = new string[MovementRows];
        private readonly bool[] _movePositive = new bool[MovementRows];
        private readonly CommonUiIcon[] _moveIcon = new CommonUiIcon[MovementRows];
        /// <summary>
        /// Localized labels, fetched once in Awake and reused every frame.
        /// </summary>
        private string _title, _account, _purse, _quantity, _deposit, _withdraw, _close;
        private string _failure, _success, _shared, _debtLabel, _borrow, _repay, _repayAll;
        private string _cancel, _confirm, _allPurse, _allAccount;
        private string _accountTab, _loanTab, _movesTab;
        private string _invalidAmount, _overdue;
        private string _description;
        private string _termMax, _termDays, _termInterest;
        private string _termMaxValue, _termDaysValue, _termInterestValue, _loanWarning;
        private string _dueText, _confirmText;
        private string _movesEmpty, _colDay, _colMove, _colAmount;
        private string _balanceText, _coinsText, _debtText;
        /// <summary>
        /// Number of filled movement rows, never more than MovementRows.
        /// </summary>
        private int _moveCount;
        /// <summary>
        /// Scroll offset of the movements list, carried between OnGUI passes.
        /// </summary>
        private Vector2 _movesScroll;
        /// <summary>
        /// Header texture owned by this component and destroyed in OnDestroy.
        /// </summary>
        private Texture2D _icon;
        /// <summary>
        /// Design-size window dimensions, which ParchmentUi scales to the screen in OnGUI.
        /// </summary>
        private const float MockWidth = 720f, MockHeight = 470f;

        private void Awake()
        {
            // Pull every top-bar glyph off disk before any GUI callback runs.
            CommonUiIcons.Preload();
            Instance = this;
            _title = Tr.Get("bank_title");
            _account = Tr.Get("bank_account");
            _purse = Tr.Get("bank_purse");
            _quantity = Tr.Get("bank_quantity");
            _deposit = Tr.Get("bank_deposit_to_account");
            _withdraw = Tr.Get("bank_withdraw_to_purse");
            _close = Tr.Get("bank_close");
            _failure = Tr.Get("bank_failed");
            _success = Tr.Get("bank_success");
            _shared = Tr.Get("bank_description");
            _debtLabel = Tr.Get("bank_debt");
            _borrow = Tr.Get("bank_borrow_ask");
            _repay = Tr.Get("bank_repay");
            _repayAll = Tr.Get("bank_repay_all");
            _cancel = Tr.Get("bank_cancel");
            _confirm = Tr.Get("bank_loan_confirm");
            _allPurse = Tr.Get("bank_all_purse");
            _allAccount = Tr.Get("bank_all_account");
            _accountTab = Tr.Get("bank_account_tab");
            _loanTab = Tr.Get("bank_loans_tab");
            _movesTab = Tr.Get("bank_moves_tab");
            _description = Tr.Get("bank_account_help");
            _invalidAmount = Tr.Get("bank_amount_invalid");
            _overdue = Tr.Get("bank_loan_overdue");
            _termMax = Tr.Get("bank_term_max");
            _termDays = Tr.Get("bank_term_days");
            _termInterest = Tr.Get("bank_term_interest");
            // No decimals, dot thousands grouping.
            _termMaxValue = 5000.ToString("N0", CultureInfo.InvariantCulture).Replace(",", ".");
            _termDaysValue = "30";
            _termInterestValue = "+10 %";
            _loanWarning = Tr.Get("bank_loan_warning");
            _movesEmpty = Tr.Get("bank_moves_empty");
            _colDay = Tr.Get("bank_col_day");
            _colMove = Tr.Get("bank_col_move");
            _colAmount = Tr.Get("bank_col_amount");
            // If the embedded image is missing, the stream is null, _icon stays null and a null
            // texture is passed to the header.
            using (Stream stream = ModuleResources.Open(GetType().Assembly, "UI/ventana_banco.png"))
            using (MemoryStream memoryStream = new MemoryStream())
            {
                if (stream != null)
                {
                    stream.CopyTo(memoryStream);
                    // The 2x2 size is only an initial size; LoadImage replaces the texture's
                    // dimensions with those of the decoded image.
                    _icon = new Texture2D(2, 2);
                    ImageConversion.LoadImage(_icon, memoryStream.ToArray());
                }
            }
        }

        /// <summary>
        /// Returns true only when the window actually ends up open and focused. Any earlier session
        /// is closed first so that handlers and focus are never held twice.
        /// </summary>
        internal bool Open(Player player, Transform counter)
        {
            Close(FocusCloseReason.UserDismissed);
            // Rejects a missing, dead or unauthorised player, or a missing counter, before any
            // state is touched.
            if (player == null || player.IsDead() || counter == null
                || !BankAccess.CanUse(player))
                return false;
            if (!BankAccount.TryGet(player, out BankLedger ledger)
                || !MTFoundationPlugin.TryGetFocus(out IFocusService focus))
                return false;
            _player = player;
            _counter = counter;
            // The daily custody charge is owed the moment the player looks at the
            // books, before any check.
            int custody = ledger.ChargeCustody((long)(ZNet.instance.GetTimeSeconds() / 1800d));
            // If saving fails, the player and counter just set are cleared so that Update, Refresh
            // and Close see no session.
            if (!BankAccount.Save(player, ledger, null,
                custody > 0 ? BankMovementKind.Custody : (BankMovementKind?)null, custody))
            {
                _player = null;
                _counter = null;
                return false;
            }
            // An empty string also clears any message left over from an earlier session.
            Say(custody > 0 ? Tr.Format("bank_custody", custody) : "");
            _page = Page.Account;
            _confirmAmount = 0;
            // Refresh runs before the first frame so that every cached figure and text is valid
            // when OnGUI draws.
            Refresh();
            // Default the amount to the whole purse on open.
            _amount = Coins(player).ToString(CultureInfo.InvariantCulture);
            // The focus token may be null or inactive. In either case the window reports closed.
            _focus = focus.Acquire(this);
            _open = _focus != null && _focus.IsActive;
            // Disposes whatever token came back and clears the player and counter set above.
            if (!_open)
                Close(FocusCloseReason.PluginDisabled);
            else
            {
                // Both handlers are removed in Close. Because Open always calls Close first, they
                // are never attached twice.
                player.GetInventory().m_onChanged += Refresh;
                BankApi.BalanceChanged += OnBalanceChanged;
            }
            return _open;
        }

        // Coins held in the player's own backpack.
        private static int Coins(Player player)
        {
            // Looks up the item name of the Coins prefab, which CountItems matches against. Any
            // missing link in the chain (no ObjectDB, prefab, ItemDrop or name) counts as 0 coins.
            string coin = ObjectDB.instance?.GetItemPrefab("Coins")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name;
            return coin == null || player == null
                ? 0
                : player.GetInventory().CountItems(coin);
        }

        /// <summary>
        /// BalanceChanged fires for any player; only changes to the player whose window is open
        /// trigger a refresh.
        /// </summary>
        private void OnBalanceChanged(Player player)
        {
            if (player == _player)
                Refresh();
        }

        // No decimals, dot thousands grouping.
        private static string Gold(int value)
        {
            // For example, 1234567 becomes "1,234,567" and then "1.234.567". A negative value
            // keeps its leading minus.
            return value.ToString("N0", CultureInfo.InvariantCulture).Replace(",", ".");
        }

        /// <summary>
        /// Recomputes every value the drawing code reads. It returns at once when no player is
        /// bound, so a call after Close changes nothing.
        /// </summary>
        private void Refresh()
        {
            if (_player == null)
                return;
            _balance = BankApi.Balance(_player);
            _coins = Coins(_player);
            _debt = BankApi.Debt(_player);
            _isOverdue = BankApi.IsOverdue(_player);
            _today = BankAccount.Today;
            _balanceText = Gold(_balance);
            _coinsText = Gold(_coins);
            _debtText = Gold(_debt);
            if (BankAccount.TryGet(_player, out BankLedger ledger) && ledger.HasActiveLoan)
            {
                // The repayment bar divides _loanRepaid by this sum of principal and interest.
                _loanTotal = ledger.LoanPrincipal + ledger.LoanInterest;
                _loanRepaid = ledger.LoanRepaid;
                _dueDay = ledger.LoanDueDay;
                // Days left stop at zero once the due day has passed; for example, due day 40 seen
                // on day 43 shows 0, not -3.
                _dueText = Tr.Format("bank_loan_due_left", _dueDay, Math.Max(0, _dueDay - _today));
            }
            else
            {
                _loanTotal = 0;
                _loanRepaid = 0;
                _dueDay = -1;
                _dueText = Tr.Get("bank_loan_none");
            }
            IReadOnlyList<BankMovement> history = BankAccount.History(_player);
            // At most 40 entries are copied, taken from the start of the list in the order History
            // returns them.
            _moveCount = Math.Min(history.Count, MovementRows);
            for (int i = 0; i < _moveCount; i++)
            {
                BankMovement movement = history[i];
                _moveDay[i] = movement.Day.ToString(CultureInfo.InvariantCulture);
                // The localization key is built from the kind's name in lower case; for example,
                // Deposit becomes bank_move_deposit.
                _moveText[i] = Tr.Get("bank_move_" + movement.Kind.ToString().ToLowerInvariant());
                _movePositive[i] = BankHistory.IsPositive(movement.Kind);
                // The sign comes from the kind, not from the amount. An amount of 250 of a kind
                // IsPositive rejects shows as "−250", written with a typographic minus.
                _moveAmount[i] = (_movePositive[i] ? "+" : "−") + Gold(movement.Amount);
                _moveIcon[i] = IconOf(movement.Kind);
            }
        }

        /// <summary>
        /// Every other kind falls back to the coins icon.
        /// </summary>
        private static CommonUiIcon IconOf(BankMovementKind kind)
        {
            switch (kind)
            {
                case BankMovementKind.Deposit:
                    return CommonUiIcon.Deposit;
                case BankMovementKind.Withdraw:
                    return CommonUiIcon.Withdraw;
                case BankMovementKind.Borrow:
                    return CommonUiIcon.Borrow;
                case BankMovementKind.Repay:
                    return CommonUiIcon.Repay;
                case BankMovementKind.Custody:
                    return CommonUiIcon.Calendar;
                default:
                    return CommonUiIcon.Coins;
            }
        }

        /// <summary>
        /// Null becomes empty so that OnGUI can test Length. The error flag later chooses the
        /// warning icon and colour.
        /// </summary>
        private void Say(string text, bool error = false)
        {
            _message = text ?? "";
            _messageIsError = error;
        }

        private bool ReadAmount(out int amount)
        {
            // NumberStyles.None accepts digits only, so "1.000", " 5" or "-5" fail, and so does
            // any value beyond the int range. Zero fails the check that follows. On failure,
            // amount ends up 0 and the invalid-amount message is shown.
            bool valid = int.TryParse(_amount, NumberStyles.None,
                CultureInfo.InvariantCulture, out amount) && amount > 0;
            if (!valid)
                Say(_invalidAmount, true);
            return valid;
        }

        /// <summary>
        /// The flag goes to MoveCoins unchanged: the Account page passes true from its deposit
        /// button and false from withdraw. The message reflects MoveCoins' boolean result.
        /// </summary>
        private void Operate(bool deposit)
        {
            // Blur first, otherwise a keystroke still pending against the
            // previously focused field would re-edit the amount we are about to
            // reset.
            GUI.FocusControl(null);
            if (!ReadAmount(out int amount))
                return;
            bool done = BankAccount.MoveCoins(_player, amount, deposit);
            Say(done ? _success : _failure, !done);
            // The explicit Refresh keeps the snapshot current even when no inventory or balance
            // event fires for this change.
            Refresh();
        }

        /// <summary>
        /// Validates without borrowing anything. It stores the amount so that DrawLoan shows the
        /// confirmation panel on the next pass.
        /// </summary>
        private void AskLoan()
        {
            GUI.FocusControl(null);
            if (!ReadAmount(out int amount))
                return;
            // The cap matches the maximum shown in the loan terms. Its message reuses the same
            // formatted figure.
            if (amount > 5000)
            {
                Say(Tr.Format("bank_loan_too_big", _termMaxValue), true);
                return;
            }
            _confirmAmount = amount;
            // The ceiling rounds interest up; for example, 1234 gives 123.4, rounded up to 124, so
            // the total is 1358, and 5000 gives 5500.
            int total = amount + (int)Math.Ceiling(amount * 0.1);
            _confirmText = Tr.Format("bank_loan_summary", Gold(amount), Gold(total),
                _today + 30L);
            Say("");
        }

        private void ConfirmLoan()
        {
            // The pending amount is cleared before the call, so the panel closes whether the loan
            // succeeds or fails.
            int amount = _confirmAmount;
            _confirmAmount = 0;
            bool done = BankAccount.TakeLoan(_player, amount);
            Say(done ? Tr.Format("bank_loan_taken", amount) : _failure, !done);
            Refresh();
        }

        /// <summary>
        /// applied only feeds the success message, capped at the cached debt. Entering 800 against
        /// a debt of 500 reports 500, while the full 800 is passed to RepayLoan.
        /// </summary>
        private void Repay(int amount)
        {
            GUI.FocusControl(null);
            // Zero arrives, for example, from "repay all" when the purse or the debt is empty.
            if (amount <= 0)
            {
                Say(_invalidAmount, true);
                return;
            }
            int applied = Math.Min(amount, _debt);
            bool done = BankAccount.RepayLoan(_player, amount);
            Say(done ? Tr.Format("bank_loan_repaid", applied) : _failure, !done);
            Refresh();
        }

        /// <summary>
        /// Checks the session every frame while open and closes it as soon as any condition fails.
        /// </summary>
        private void Update()
        {
            if (!_open)
                return;
            // The window closes if the player is gone, no longer the local player or dead, if the
            // counter is gone, if the player is more than 6 units from it (36 is 6 squared), or if
            // the game menu or inventory is visible.
            if (_player == null || _player != Player.m_localPlayer || _player.IsDead()
                || _counter == null
                || (_player.transform.position - _counter.position).sqrMagnitude > 36f
                || global::Menu.IsVisible() || InventoryGui.IsVisible())
            {
                Close(FocusCloseReason.UserDismissed);
            }
        }

        /// <summary>
        /// Can run repeatedly: removing a handler that is not attached does nothing, and the
        /// null-conditional dispose skips a missing token. The reason argument is not read here.
        /// </summary>
        public void Close(FocusCloseReason reason)
        {
            _open = false;
            _confirmAmount = 0;
            // The handler must be removed from the same player's inventory it was added to, so
            // this runs before _player is cleared.
            if (_player != null)
                _player.GetInventory().m_onChanged -= Refresh;
            BankApi.BalanceChanged -= OnBalanceChanged;
            _focus?.Dispose();
            _focus = null;
            _player = null;
            _counter = null;
        }

        /// <summary>
        /// Disabling the component ends the session and releases focus and handlers.
        /// </summary>
        private void OnDisable()
        {
            Close(FocusCloseReason.PluginDisabled);
        }

        /// <summary>
        /// Also releases the loaded texture and the static instance when that instance is this
        /// component.
        /// </summary>
        private void OnDestroy()
        {
            Close(FocusCloseReason.PluginDisabled);
            if (_icon != null)
                Destroy(_icon);
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// IMGUI may call this several times per frame. Layout is recomputed on every pass from the
        /// design size and the current scale.
        /// </summary>
        private void OnGUI()
        {
            if (!_open)
                return;
            // When HandleWindowEscapeEvent returns true, nothing is drawn in this pass.
            if (MTFoundationPlugin.HandleWindowEscapeEvent())
                return;

            // The caller's depth is restored in finally, so an exception while drawing does not
            // leave the lowered depth in place.
            int previousDepth = GUI.depth;
            try
            {
                // In IMGUI a lower depth draws on top of windows with a higher depth.
                GUI.depth = -50;
                float s = ParchmentUi.Px(MockWidth, 1f), h = ParchmentUi.Px(MockHeight, 1f);
                float scale = ParchmentUi.Scale(s, h);
                Rect r = ParchmentUi.Window(ParchmentUi.Centered(s, h, scale), scale);
                // Header returns the height it used, so the tabs start directly beneath it.
                float y = r.y + ParchmentUi.Header(r, scale, _icon, _title, _shared);
                // Each Tab call advances x by reference, laying the three tabs left to right.
                float x = r.x + ParchmentUi.Px(6f, scale);
                if (ParchmentUi.Tab(ref x, y, _accountTab, _page == Page.Account, scale, CommonUiIcon.Deposit))
                    SelectPage(Page.Account);
                if (ParchmentUi.Tab(ref x, y, _loanTab, _page == Page.Loan, scale, CommonUiIcon.Borrow))
                    SelectPage(Page.Loan);
                if (ParchmentUi.Tab(ref x, y, _movesTab, _page == Page.Movements, scale, CommonUiIcon.Calendar))
                    SelectPage(Page.Movements);
                // Subtracting one line width makes the panel's top border overlap the tabs' bottom
                // edge.
                y += ParchmentUi.Px(25f, scale) - ParchmentUi.Line(scale);
                // Reserves a bottom band for the close button and the status note.
                float actionTop = ParchmentUi.Px(40f, scale);
                Rect field = ParchmentUi.Panel(new Rect(r.x, y,
                    r.width, r.yMax - actionTop - y), scale);
                Rect sheet = ParchmentUi.Sheet(field, scale);
                if (_page == Page.Account)
                    DrawAccount(sheet, scale);
                else if (_page == Page.Loan)
                    DrawLoan(sheet, scale);
                else
                    DrawMovements(sheet, scale);

                float actions = r.yMax - ParchmentUi.Px(26f, scale);
                float closeRight = r.xMax;
                // ButtonRight moves closeRight leftward by reference; the note's width is then
                // limited so it stops before the button.
                if (ParchmentUi.ButtonRight(ref closeRight, actions, _close, scale, CommonUiIcon.Close))
                {
                    Close(FocusCloseReason.UserDismissed);
                    // Returns right after closing so the note is not drawn with the session
                    // already torn down.
                    return;
                }
                // A transient message takes priority over the overdue reminder, and the reminder
                // shows only when there is no message.
                string note = !string.IsNullOrEmpty(_message) ? _message
                    : _isOverdue ? _overdue : "";
                if (note.Length > 0)
                {
                    float icon = ParchmentUi.Px(18f, scale);
                    // The overdue reminder is recognised by comparing values with _overdue, so it
                    // always gets the warning icon.
                    bool warning = _messageIsError || note == _overdue;
                    CommonUiIcons.Draw(new Rect(r.x, actions + ParchmentUi.Px(4f, scale),
                        icon, icon), warning ? CommonUiIcon.Warning : CommonUiIcon.Success);
                    ParchmentUi.Write(new Rect(r.x + icon + ParchmentUi.Px(6f, scale), actions,
                        closeRight - r.x - icon, ParchmentUi.Px(26f, scale)),
                        note, warning ? ParchmentText.WoodSoft : ParchmentText.Wood, scale,
                        TextAnchor.MiddleLeft, true);
                }
            }
            finally
            {
                GUI.depth = previousDepth;
            }
        }

        // Switching section drops any loan confirmation and redefaults the amount.
        private void SelectPage(Page page)
        {
            // Clicking the tab already shown does nothing, so the entered amount survives.
            if (_page == page)
                return;
            _page = page;
            _confirmAmount = 0;
            // On the Loan page with an open debt, the field is prefilled with the debt (for
            // example, debt 550 gives "550"). Every other switch empties it.
            _amount = page == Page.Loan && _debt > 0 ? _debt.ToString(CultureInfo.InvariantCulture) : "";
            Say("");
            // Dropping keyboard focus lets the text field display the new value instead of its own
            // edit buffer.
            GUI.FocusControl(null);
        }

        // Section 1: account balance + purse, amount row, deposit/withdraw.
        private void DrawAccount(Rect sheet, float s)
        {
            float gap = ParchmentUi.Px(12f, s), boxHeight = ParchmentUi.Px(72f, s);
            // Two equal columns split by one gap; for example, a 600-wide sheet with a 12 gap
            // gives 294 each.
            float box = (sheet.width - gap) / 2f;
            float y = sheet.y;
            Box(new Rect(sheet.x, y, box, boxHeight), _purse, _coinsText, CommonUiIcon.Backpack, ParchmentPalette.RewardFill, s);
            Box(new Rect(sheet.x + box + gap, y, box, boxHeight), _account, _balanceText, CommonUiIcon.Coins, ParchmentPalette.ChipGold, s);
            y += boxHeight + gap;
            // The shortcuts fill the field with the cached purse and balance figures.
            y = AmountRow(sheet, y, s, _allPurse, _coins, _allAccount, _balance);
            float buttonH = ParchmentUi.Px(32f, s);
            if (ParchmentUi.Button(new Rect(sheet.x, y, box, buttonH), _deposit, s, CommonUiIcon.Deposit))
                Operate(true);
            if (ParchmentUi.Button(new Rect(sheet.x + box + gap, y, box, buttonH), _withdraw, s, CommonUiIcon.Withdraw))
                Operate(false);
            y += buttonH + gap;
            // The help text takes whatever height remains down to the sheet's bottom.
            ParchmentUi.Write(new Rect(sheet.x, y, sheet.width, sheet.yMax - y), _description, ParchmentText.Soft, s, TextAnchor.UpperLeft, true);
        }

        // Loan section: the three terms always; while a debt is open, its state
        // and the repay form instead (one loan per account, so no second borrow).
        private void DrawLoan(Rect sheet, float s)
        {
            float gap = ParchmentUi.Px(12f, s);
            float y = sheet.y;
            // An open debt, taken from the snapshot, swaps the terms and borrow form for the debt
            // state and repay form.
            if (_debt > 0)
            {
                float box = (sheet.width - gap) / 2f, boxH = ParchmentUi.Px(72f, s);
                Box(new Rect(sheet.x, y, box, boxH), _debtLabel, _debtText, CommonUiIcon.Repay,
                    _isOverdue ? ParchmentPalette.ChipRed : ParchmentPalette.RewardFill, s);
                Box(new Rect(sheet.x + box + gap, y, box, boxH), _purse, _coinsText, CommonUiIcon.Backpack, ParchmentPalette.RewardFill, s);
                y += boxH + gap;
                CommonUiIcons.Draw(new Rect(sheet.x, y, ParchmentUi.Px(18f, s), ParchmentUi.Px(18f, s)), CommonUiIcon.Calendar);
                ParchmentUi.Write(new Rect(sheet.x + ParchmentUi.Px(24f, s), y, sheet.width, ParchmentUi.Px(18f, s)), _dueText, _isOverdue ? ParchmentText.Warning : ParchmentText.Sheet, s);
                y += ParchmentUi.Px(24f, s);
                // Shows the fraction repaid; for example, 275 of 550 draws half. A zero total
                // draws an empty bar instead of dividing by zero.
                ParchmentUi.Bar(new Rect(sheet.x, y, sheet.width, ParchmentUi.Px(10f, s)), _loanTotal > 0 ? (float)_loanRepaid / _loanTotal : 0f, s);
                y += ParchmentUi.Px(20f, s);
                y = AmountRow(sheet, y, s);
                float buttonH = ParchmentUi.Px(32f, s);
                // If the text is not plain digits, the click does nothing. Repay itself rejects
                // zero.
                if (ParchmentUi.Button(new Rect(sheet.x, y, box, buttonH), _repay, s, CommonUiIcon.Repay)
                    && int.TryParse(_amount, NumberStyles.None, CultureInfo.InvariantCulture, out int repayAmount))
                    Repay(repayAmount);
                if (ParchmentUi.Button(new Rect(sheet.x + box + gap, y, box, buttonH), _repayAll, s, CommonUiIcon.Coins))
                    Repay(Math.Min(_debt, _coins));
                // Returns here so the terms and the borrow form are not drawn while a debt is
                // open.
                return;
            }

            // Three equal term boxes sharing the width with two gaps between them.
            float termW = (sheet.width - gap * 2f) / 3f, termH = ParchmentUi.Px(62f, s);
            Term(new Rect(sheet.x, y, termW, termH), _termMax, _termMaxValue, s);
            Term(new Rect(sheet.x + termW + gap, y, termW, termH), _termDays, _termDaysValue, s);
            Term(new Rect(sheet.x + (termW + gap) * 2f, y, termW, termH), _termInterest, _termInterestValue, s);
            y += termH + gap;
            float warnIcon = ParchmentUi.Px(18f, s);
            CommonUiIcons.Draw(new Rect(sheet.x, y, warnIcon, warnIcon), CommonUiIcon.Warning);
            // The wrapped warning is measured first so the next block starts below its last line.
            float warnH = ParchmentUi.Height(_loanWarning, ParchmentText.Warning, s, sheet.width - warnIcon - ParchmentUi.Px(6f, s));
            ParchmentUi.Write(new Rect(sheet.x + warnIcon + ParchmentUi.Px(6f, s), y,
                sheet.width - warnIcon - ParchmentUi.Px(6f, s), warnH), _loanWarning, ParchmentText.Warning, s,
                TextAnchor.UpperLeft, true);
            y += warnH + gap;

            // While an amount awaits confirmation, this panel replaces the amount row and the
            // borrow button.
            if (_confirmAmount > 0)
            {
                float panelH = ParchmentUi.Px(84f, s);
                Rect panel = new Rect(sheet.x, y, sheet.width, panelH);
                ParchmentUi.Box(panel, ParchmentPalette.ChipRed, ParchmentPalette.ChipRedRim, ParchmentUi.Line(s) * 2f, ParchmentUi.Px(3f, s));
                ParchmentUi.Write(new Rect(panel.x + gap, panel.y + ParchmentUi.Px(6f, s),
                    panel.width - gap * 2f, ParchmentUi.Px(40f, s)),
                    _confirmText, ParchmentText.Sheet, s, TextAnchor.UpperLeft, true);
                float actionH = ParchmentUi.Px(26f, s);
                // Two equal buttons separated by three gaps: left, middle and right.
                float actionW = (panel.width - gap * 3f) / 2f;
                float actionY = panel.yMax - actionH - ParchmentUi.Px(8f, s);
                if (ParchmentUi.Button(new Rect(panel.x + gap, actionY, actionW, actionH), _cancel, s, CommonUiIcon.Back))
                {
                    _confirmAmount = 0;
                    Say("");
                }
                Rect confirmButton = new Rect(panel.x + gap * 2f + actionW, actionY, actionW, actionH);
                // The highlight frame is drawn first, slightly larger, so the confirm button sits
                // on top of it.
                ParchmentUi.Box(ParchmentUi.Grow(confirmButton, ParchmentUi.Px(2f, s)),
                    ParchmentPalette.Highlight, ParchmentPalette.Highlight, 0f, ParchmentUi.Px(4f, s));
                if (ParchmentUi.Button(confirmButton, _confirm, s, CommonUiIcon.Borrow))
                    ConfirmLoan();
                return;
            }

            y = AmountRow(sheet, y, s);
            float requestH = ParchmentUi.Px(32f, s);
            // Sized to fit its label plus padding, but never wider than the sheet.
            float requestW = Mathf.Min(sheet.width, ParchmentUi.ButtonWidth(_borrow, s, CommonUiIcon.Borrow) + ParchmentUi.Px(20f, s));
            if (ParchmentUi.Button(new Rect(sheet.x, y, requestW, requestH), _borrow, s, CommonUiIcon.Borrow))
                AskLoan();
        }

        // Day, movement and amount columns: a title per column, one rule, one
        // indexed row per movement, alternate rows shaded.
        private void DrawMovements(Rect sheet, float s)
        {
            // headerH also serves as the height of every list row.
            float headerH = ParchmentUi.Px(26f, s), dayColumn = ParchmentUi.Px(70f, s);
            float trunk = ParchmentUi.Px(110f, s), icon = ParchmentUi.Px(18f, s);
            float y = sheet.y;
            ParchmentUi.Write(new Rect(sheet.x, y, dayColumn, headerH), _colDay, ParchmentText.Soft, s);
            ParchmentUi.Write(new Rect(sheet.x + dayColumn, y, sheet.width - dayColumn - trunk, headerH), _colMove, ParchmentText.Soft, s);
            ParchmentUi.Write(new Rect(sheet.xMax - trunk, y, trunk, headerH), _colAmount, ParchmentText.Soft, s, TextAnchor.MiddleRight);
            y += headerH;
            ParchmentUi.Fill(new Rect(sheet.x, y, sheet.width, ParchmentUi.Line(s)), ParchmentPalette.Rule);
            // With no movements, an explanatory line replaces the list.
            if (_moveCount == 0)
            {
                ParchmentUi.Write(new Rect(sheet.x, y + ParchmentUi.Px(10f, s), sheet.width, ParchmentUi.Px(40f, s)), _movesEmpty, ParchmentText.Soft, s, TextAnchor.UpperLeft, true);
                return;
            }
            Rect content = new Rect(sheet.x, y + ParchmentUi.Px(2f, s), sheet.width, sheet.yMax - y - ParchmentUi.Px(2f, s));
            // Total list height; for example, 40 rows of 26 come to 1040 before scaling.
            float rows = _moveCount * headerH;
            // Leaves 16 scaled units for a vertical scrollbar only when the rows overflow the
            // visible area.
            float rowWidth = content.width - (rows > content.height ? ParchmentUi.Px(16f, s) : 0f);
            // Coordinates inside the scroll view are relative to its content, which is why the
            // rows start at 0.
            _movesScroll = GUI.BeginScrollView(content, _movesScroll,
                new Rect(0f, 0f, rowWidth, Mathf.Max(content.height, rows)));
            for (int i = 0; i < _moveCount; i++)
            {
                float rowY = i * headerH;
                // Every odd-indexed row gets a translucent shade.
                if (i % 2 == 1)
                    ParchmentUi.Fill(new Rect(0f, rowY, rowWidth, headerH), new Color(0.71f, 0.57f, 0.34f, 0.13f));
                ParchmentUi.Write(new Rect(ParchmentUi.Px(6f, s), rowY, dayColumn, headerH), _moveDay[i], ParchmentText.Sheet, s);
                CommonUiIcons.Draw(new Rect(dayColumn, rowY + (headerH - icon) / 2f, icon, icon), _moveIcon[i]);
                ParchmentUi.Write(new Rect(dayColumn + icon + ParchmentUi.Px(6f, s), rowY, rowWidth - dayColumn - icon - trunk, headerH), _moveText[i], ParchmentText.Sheet, s);
                // The amount is coloured by the sign worked out in Refresh.
                ParchmentUi.Write(new Rect(rowWidth - trunk, rowY, trunk - ParchmentUi.Px(6f, s), headerH), _moveAmount[i], _movePositive[i] ? ParchmentText.Gain : ParchmentText.Warning, s, TextAnchor.MiddleRight);
            }
            GUI.EndScrollView();
        }

        // Always-editable quantity row: amount field plus up to two optional
        // shortcuts. Returns the y after the row.
        private float AmountRow(Rect sheet, float y, float s, string firstLabel = null, int firstValue = 0,
            string secondLabel = null, int secondValue = 0)
        {
            // One row of fixed height. The function returns the y below it plus a 12-unit gap, so
            // callers can chain layout.
            float h = ParchmentUi.Px(26f, s), gap = ParchmentUi.Px(8f, s);
            // The field starts after the measured label, so longer translations push it right.
            float labelWidth = ParchmentUi.Width(_quantity, ParchmentText.Sheet, s);
            ParchmentUi.Write(new Rect(sheet.x, y, labelWidth + 2f, h), _quantity, ParchmentText.Sheet, s, TextAnchor.MiddleLeft);
            Rect field = new Rect(sheet.x + labelWidth + gap, y, ParchmentUi.Px(120f, s), h);
            string edited = ParchmentUi.WoodTextField(field, "PRIRONOR.Bank.Amount", _amount, 9, s);
            // Only a real edit clears the loan confirmation and the message. The shortcut buttons
            // below replace the text without clearing them.
            if (edited != _amount)
            {
                _amount = edited;
                _confirmAmount = 0;
                Say("");
            }
            // Shortcut buttons are placed left to right after the field, each sized to its label.
            float cursor = field.xMax + gap;
            if (firstLabel != null)
            {
                float width = ParchmentUi.ButtonWidth(firstLabel, s);
                if (ParchmentUi.Button(new Rect(cursor, y, width, h), firstLabel, s))
                    _amount = firstValue.ToString(CultureInfo.InvariantCulture);
                cursor += width + gap;
            }
            if (secondLabel != null)
            {
                float width = ParchmentUi.ButtonWidth(secondLabel, s);
                if (ParchmentUi.Button(new Rect(cursor, y, width, h), secondLabel, s))
                    _amount = secondValue.ToString(CultureInfo.InvariantCulture);
            }
            // Returns the y below the row, plus the gap, for the caller's next element.
            return y + h + ParchmentUi.Px(12f, s);
        }

        /// <summary>
        /// Labelled figure box: a caption at the top, then a large icon and a big value side by
        /// side.
        /// </summary>
        private static void Box(Rect r, string label, string value, CommonUiIcon icon, Color fill, float s)
        {
            ParchmentUi.Box(r, fill, ParchmentPalette.SheetBorder, ParchmentUi.Line(s), ParchmentUi.Px(3f, s));
            float pad = ParchmentUi.Px(10f, s), coin = ParchmentUi.Px(30f, s);
            ParchmentUi.Write(new Rect(r.x + pad, r.y + ParchmentUi.Px(6f, s), r.width - pad * 2f, ParchmentUi.Px(16f, s)), label, ParchmentText.Soft, s);
            CommonUiIcons.Draw(new Rect(r.x + pad, r.y + ParchmentUi.Px(28f, s), coin, coin), icon);
            ParchmentUi.Write(new Rect(r.x + pad + coin + ParchmentUi.Px(8f, s), r.y + ParchmentUi.Px(24f, s),
                r.width - coin - pad * 2f, ParchmentUi.Px(38f, s)), value, ParchmentText.Big, s);
        }

        // One loan term: a figure over its label, boxed like every other pair.
        private static void Term(Rect r, string label, string value, float s)
        {
            // The figure is drawn above its label, both centred, inside a bordered box that shares
            // the palette of the figure boxes.
            ParchmentUi.Box(r, ParchmentPalette.RewardFill, ParchmentPalette.SheetBorder, ParchmentUi.Line(s), ParchmentUi.Px(3f, s));
            ParchmentUi.Write(new Rect(r.x, r.y + ParchmentUi.Px(6f, s), r.width, ParchmentUi.Px(28f, s)),
                value, ParchmentText.Figure, s, TextAnchor.MiddleCenter);
            ParchmentUi.Write(new Rect(r.x, r.y + ParchmentUi.Px(36f, s), r.width, ParchmentUi.Px(18f, s)),
                label, ParchmentText.Soft, s, TextAnchor.MiddleCenter);
        }
    }
}
