/*
 * Shows a scaled IMGUI window tied to a monument transform, listing seven ranked seats with their
 * holder, claim day and guide text, and offering a paid scout for the selected rank. Open takes a
 * focus token, subscribes BuildTexts to ranking changes and fills per-rank string caches; OnGUI
 * only draws from those caches. Update closes the window on death, lost focus, distance or the Use
 * key, and refreshes the scout state at most every half second. A scout runs in two steps:
 * FindPower calls PowerLocationMap.Request, and LocationResult later takes the coins and shows the
 * clue. Close unsubscribes, cancels any pending location request and disposes the token.
 */
using System;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.SevenPowers.Integration;
using PRIRONOR.SevenPowers.Kernel;
using PRIRONOR.SevenPowers.Localization;
using PRIRONOR.SevenPowers.Ranking;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Monument
{
    // A fixed 1120×840 mythic guide, scaled down uniformly so it fits
    // smaller screens while keeping its proportions.
    public sealed class MonumentWindow : MonoBehaviour, IModWindow
    {
        /// <summary>
        /// Set by the most recently awakened component; OnDestroy clears it only if it still points
        /// at this one.
        /// </summary>
        public static MonumentWindow Instance { get; private set; }
        /// <summary>
        /// Open state means having a monument transform, not having focus; Close clears the
        /// transform.
        /// </summary>
        public bool IsOpen { get { return _monument != null; } }
        /// <summary>
        /// World-space distance between the player and the monument beyond which Update closes the
        /// window.
        /// </summary>
        const float CloseDistance = 6f;

        /// <summary>
        /// Parallel to BossNames: entry i here pairs with entry i there, so BossRequirement needs
        /// both arrays in the same order and length.
        /// </summary>
        static readonly string[] BossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader"
        };
        static readonly string[] BossNames =
        {
            "$enemy_eikthyr", "$enemy_gdking", "$enemy_bonemass",
            "$enemy_dragon", "$enemy_goblinking", "$enemy_seekerqueen", "$enemy_fader"
        };

        /// <summary>
        /// Per-rank caches indexed by rank minus one, filled by BuildTexts and only read while
        /// drawing.
        /// </summary>
        readonly string[] _numbers = new string[7];
        readonly string[] _details = new string[7];
        readonly string[] _guides = new string[7];
        /// <summary>
        /// One-based rank shown in the guide panel; DrawGuide clamps it to 1..7 before indexing.
        /// </summary>
        int _selectedRank = 1;
        readonly string[] _titles = new string[7];
        readonly string[] _holders = new string[7];
        readonly bool[] _claimed = new bool[7];
        readonly bool[] _revealed = new bool[7];
        string _scoutReason = string.Empty;
        /// <summary>
        /// -1 never equals a selected rank (1..7), so setting _scoutRank to -1 forces the next
        /// RefreshScout to recompute.
        /// </summary>
        int _scoutRank = -1, _scoutCoins = -1;

        RunestoneGui _skin;
        string _findLabel, _guideTitle, _message;
        GUIStyle _holderStyle, _seatStyle, _statusStyle;
        Transform _monument;
        float _openedAt;
        IFocusToken _focus;
        string _header, _subtitle, _closeHint, _closeLabel, _prevLabel, _nextLabel;
        bool _scoutReady;
        /// <summary>
        /// _current is PowerProgress.Current; Open treats zero or less as no current rank and
        /// selects rank 1 instead.
        /// </summary>
        int _current, _scoutCost;
        /// <summary>
        /// Unscaled time of the next scout refresh; BuildTexts sets it to 0 so the next Update
        /// refreshes at once.
        /// </summary>
        float _scoutCheck;

        void Awake()
        {
            Instance = this;
            useGUILayout = false;
            // Headless runs skip building styles; Open builds them on first use instead.
            if (!GUIManager.IsHeadless()) PrepareArt();
        }

        void OnDestroy()
        {
            // Closing here releases the focus token and the ranking subscription before the
            // component goes away.
            Close(FocusCloseReason.PluginDisabled);
            if (ReferenceEquals(Instance, this)) Instance = null;
        }

        void OnDisable()
        {
            Close(FocusCloseReason.PluginDisabled);
        }

        public void Open(Transform monument)
        {
            IFocusService focus;
            // Without a monument or a focus service nothing changes, not even a window that is
            // already open.
            if (monument == null || !MTFoundationPlugin.TryGetFocus(out focus)) return;

            // Closing first means reopening at another monument does not leave the previous token
            // or request alive.
            Close(FocusCloseReason.UserDismissed);
            if (_skin == null) PrepareArt();
            _skin.RefreshFont();
            _holderStyle.font = _seatStyle.font = _statusStyle.font = MtFonts.Text();
            _monument = monument;
            _openedAt = Time.time;
            // Removing before adding keeps exactly one subscription, even if an earlier open never
            // reached Close.
            RankingChangeNotifications.Changed -= BuildTexts;
            RankingChangeNotifications.Changed += BuildTexts;
            // Must run before the rank is chosen, because it sets _current, and before
            // RefreshScout, which reads _revealed, _claimed and _holders.
            BuildTexts();
            _selectedRank = _current > 0 ? _current : 1;
            RefreshScout();
            _focus = focus.Acquire(this);
            // If focus is refused or inactive, the state set above is undone through Close.
            if (_focus == null || !_focus.IsActive) Close(FocusCloseReason.PluginDisabled);
        }

        void PrepareArt()
        {
            _skin = new RunestoneGui(true);
            _holderStyle = new GUIStyle(_skin.Body) { wordWrap = false };
            _seatStyle = new GUIStyle(_skin.Strong) { alignment = TextAnchor.MiddleCenter };
            _statusStyle = new GUIStyle(_skin.Small) { alignment = TextAnchor.MiddleRight, wordWrap = false };
        }

        void BuildTexts()
        {
            // _findLabel gets no cost here; RefreshScout replaces it with a cost-formatted label.
            _findLabel = Tr.Get("monument_find");
            _guideTitle = Tr.Get("monument_find_title");
            // Any status message is cleared, so a ranking change also wipes a locating or failure
            // note.
            _message = string.Empty;
            _header = Tr.Get("monument_name");
            _subtitle = Tr.Get("monument_sub");
            _closeHint = Tr.Get("monument_close");
            _closeLabel = Tr.Get("monument_close_button");
            _prevLabel = Tr.Get("monument_prev");
            _nextLabel = Tr.Get("monument_next");
            _current = PowerProgress.Current;
            _scoutRank = -1;
            _scoutCheck = 0;
            // Guides are listed in rank order: index 0 is rank 1, index 6 is rank 7.
            _guides[0] = Tr.Get("monument_technique_god_guide", BossRequirement(SevenPowersConfig.TechniqueGodRequiredBoss));
            _guides[1] = Tr.Get("monument_orsted_guide", BossRequirement(SevenPowersConfig.RequiredBoss));
            _guides[2] = Tr.Get("monument_badigadi_guide", BossRequirement(SevenPowersConfig.BadigadiRequiredBoss));
            _guides[3] = Tr.Get("monument_demon_god_guide", BossRequirement(SevenPowersConfig.DemonGodRequiredBoss));
            _guides[4] = Tr.Get("monument_death_god_guide", BossRequirement(SevenPowersConfig.DeathGodRequiredBoss));
            _guides[5] = Tr.Get("monument_sword_god_guide", BossRequirement(SevenPowersConfig.SwordGodRequiredBoss));
            _guides[6] = Tr.Get("monument_kalman_guide", BossRequirement(SevenPowersConfig.KalmanRequiredBoss));
            for (int i = 1; i <= 7; i++)
            {
                int index = i - 1;
                _titles[index] = PowerRanking.Title(i);
                _numbers[index] = i.ToString();
                _revealed[index] = PowerProgress.IsRevealed(i);
                string holder; int day;
                _claimed[index] = PowerRanking.TryReadClaim(i, out holder, out day);
                // A hidden rank replaces its title, holder, detail and guide; the hidden guide is
                // formatted with the next rank's number, e.g. hidden rank 3 gets 4.
                if (!_revealed[index])
                {
                    _titles[index] = Tr.Get("monument_hidden_title");
                    _holders[index] = Tr.Get("monument_hidden_holder");
                    _details[index] = string.Empty;
                    _guides[index] = Tr.Get("monument_hidden_guide", i + 1);
                }
                else if (_claimed[index])
                {
                    _holders[index] = holder;
                    _details[index] = Tr.Get("rank_day", day);
                }
                else
                {
                    // An unclaimed revealed rank shows its default holder if one exists, otherwise
                    // the unclaimed label with no detail.
                    string standing = PowerRanking.DefaultHolder(i);
                    if (!string.IsNullOrEmpty(standing))
                    {
                        _holders[index] = standing;
                        _details[index] = Tr.Get("rank_default");
                    }
                    else
                    {
                        _holders[index] = Tr.Get("rank_unclaimed");
                        _details[index] = string.Empty;
                    }
                }
            }
        }

        public void Close(FocusCloseReason reason)
        {
            // Called from many paths, including when nothing is open, so each step works when
            // there is nothing to release.
            RankingChangeNotifications.Changed -= BuildTexts;
            PowerLocationMap.Cancel();
            _monument = null;
            // The field is cleared before Dispose, so a Close reached again during disposal finds
            // no token to dispose twice.
            IFocusToken token = _focus;
            _focus = null;
            if (token != null) token.Dispose();
        }

        void Update()
        {
            if (_monument == null) return;
            Player player = Player.m_localPlayer;
            // A null player short-circuits before the distance check, so player.transform is never
            // read when null.
            bool far = player == null || player.IsDead()
                || (_focus != null && !_focus.IsActive)
                || Vector3.Distance(player.transform.position, _monument.position) > CloseDistance;
            // Opening and closing both ask the same question, so the same key
            // must not immediately close the window it just opened.
            if (far || (Time.time - _openedAt > 0.30f && ZInput.GetButtonDown("Use")))
            {
                Close(FocusCloseReason.UserDismissed);
                return;
            }
            // Unscaled time keeps the half-second throttle running even when game time is slowed
            // or paused.
            if (Time.unscaledTime < _scoutCheck) return;
            _scoutCheck = Time.unscaledTime + 0.5f;
            RefreshScout();
        }

        void RefreshScout()
        {
            Player player = Player.m_localPlayer;
            // With no local player, the coin count is 0.
            int coins = player != null ? player.GetInventory().CountItems("$item_coins") : 0;
            // Skipped when neither the selected rank nor the coin count has changed since the last
            // evaluation.
            if (_selectedRank == _scoutRank && coins == _scoutCoins) return;
            _scoutRank = _selectedRank; _scoutCoins = coins;
            // Checks run in order and only the current rank can become ready, e.g. cost 100 with
            // 60 coins gives the no-gold reason formatted with 100 and 60; a hidden rank gets no
            // reason.
            int rank = _selectedRank, index = rank - 1;
            _scoutCost = PowerProgress.ScoutCost(rank);
            _scoutReady = false;
            if (!_revealed[index]) _scoutReason = string.Empty;
            else if (rank != _current) _scoutReason = Tr.Get("monument_scout_claimed", _claimed[index] ? _holders[index] : PowerRanking.Title(rank));
            else if (!PowerProgress.BossMet(rank)) _scoutReason = Tr.Get("monument_scout_locked", BossRequirement(PowerProgress.RequiredBoss(rank)));
            else if (coins < _scoutCost) _scoutReason = Tr.Get("monument_scout_no_gold", _scoutCost, coins);
            else
            {
                _scoutReady = true;
                _scoutReason = Tr.Get("monument_scout_desc", _scoutCost);
            }
            _findLabel = Tr.Get("monument_find", _scoutCost);
        }

        void OnGUI()
        {
            if (_monument == null || _focus == null || !_focus.IsActive || _skin == null) return;
            // Depth, matrix and colour are global IMGUI state, saved here and restored in finally
            // even on an early return.
            int depth = GUI.depth; Matrix4x4 matrix = GUI.matrix; Color color = GUI.color;
            try
            {
                GUI.depth = -50;
                GUI.color = Color.white;
                const float canvasWidth = 1120f, canvasHeight = 840f;
                // Scales down only, keeping a 16-pixel margin: at 1280×720 the scale is min(1,
                // 688/840, 1248/1120) ≈ 0.819, so the 840-high canvas fills 688 pixels and sits 16
                // from the top.
                float viewScale = Mathf.Min(1f, (Screen.height - 32f) / canvasHeight,
                    (Screen.width - 32f) / canvasWidth);
                GUI.matrix = Matrix4x4.TRS(
                    new Vector3((Screen.width - canvasWidth * viewScale) * 0.5f,
                        (Screen.height - canvasHeight * viewScale) * 0.5f, 0f),
                    Quaternion.identity, new Vector3(viewScale, viewScale, 1f));
                _skin.Surface(new Rect(0, 0, canvasWidth, canvasHeight), false);
                RunestoneGui.Label(new Rect(58, 38, 930, 78), _header, _skin.Heading);
                if (_skin.Button(new Rect(1004, 44, 58, 46), "X", false))
                {
                    Close(FocusCloseReason.UserDismissed);
                    return;
                }
                RunestoneGui.Label(new Rect(60, 116, 1000, 38), _subtitle, _skin.Body);
                _skin.Divider(new Rect(60, 164, 1000, 1));
                // Rows are 70 high and 76 apart, so the seventh ends at 182 + 6·76 + 70 = 708,
                // level with the bottom of the guide inset.
                for (int i = 0; i < 7; i++) DrawSeat(new Rect(60, 182 + i * 76, 584, 70), i);
                DrawGuide();
                // Checked again after the guide's buttons so the footer is not drawn once focus is
                // gone.
                if (_focus == null || !_focus.IsActive) return;
                _skin.Divider(new Rect(60, 728, 1000, 1));
                RunestoneGui.Label(new Rect(60, 740, 740, 70), string.IsNullOrEmpty(_message) ? _closeHint : _message, _skin.Small);
                if (_skin.Button(new Rect(844, 754, 216, 46), _closeLabel))
                    Close(FocusCloseReason.UserDismissed);
            }
            finally
            {
                GUI.matrix = matrix;
                GUI.depth = depth;
                GUI.color = color;
            }
        }

        internal void LocationResult(int status, int rank, Vector3 position, string name)
        {
            // Results that arrive after the window closed are ignored and charge nothing.
            if (!IsOpen) return;
            if (status == 3)
            {
                _message = Tr.Get("monument_scout_not_yet");
                return;
            }
            // Status 3 gives a not-yet note, 1 and 2 continue, and any other value counts as
            // failure.
            if (status != 1 && status != 2)
            {
                _message = Tr.Get("monument_scout_failed");
                return;
            }
            Player player = Player.m_localPlayer;
            int cost = PowerProgress.ScoutCost(rank);
            var inventory = player != null ? player.GetInventory() : null;
            // Coins are checked again here because the count may have changed since the request;
            // nothing is removed unless the full cost is present.
            if (inventory == null || inventory.CountItems("$item_coins") < cost)
            {
                _message = Tr.Get("monument_scout_no_gold", cost, inventory != null ? inventory.CountItems("$item_coins") : 0);
                return;
            }
            if (cost > 0) inventory.RemoveItem("$item_coins", cost);
            // Close runs before ShowClue; it cancels the location request, so showing the clue
            // afterward keeps it from being cancelled.
            Close(FocusCloseReason.UserDismissed);
            string clue = PowerLocationMap.ShowClue(position, name);
            // Status 2 puts an arrival line above the clue.
            if (status == 2)
                clue = Tr.Get("monument_scout_arrived", name) + "\n" + clue;
            player.Message(MessageHud.MessageType.Center, clue);
        }

        void DrawGuide()
        {
            // Clamping guards the array indexes below even if _selectedRank ever leaves 1..7.
            int rank = Mathf.Clamp(_selectedRank, 1, 7);
            int index = rank - 1;
            _skin.Inset(new Rect(676, 182, 384, 526));
            RunestoneGui.Label(new Rect(694, 192, 348, 36), _guideTitle, _skin.Strong);
            string heading = "#" + rank + " · " + _titles[index];
            RunestoneGui.Label(new Rect(694, 238, 348, 32), heading, _skin.Strong);
            string status = _holders[index] + " " + _details[index];
            RunestoneGui.Label(new Rect(694, 274, 348, 28), status, _holderStyle);
            _skin.Divider(new Rect(694, 310, 348, 1));
            string guide = _guides[index] ?? string.Empty;
            RunestoneGui.Label(new Rect(694, 322, 348, 170), guide, _skin.Small);
            RunestoneGui.Label(new Rect(694, 496, 348, 80), _scoutReason, _skin.Small);

            // The find button appears only for revealed ranks and is enabled only when the scout
            // is ready and no request is pending.
            if (_revealed[index] && _skin.Button(new Rect(694, 580, 348, 46), _findLabel,
                false, _scoutReady && !PowerLocationMap.Pending)) FindPower(_selectedRank);
            if (_skin.Button(new Rect(694, 638, 168, 40), _prevLabel, false, _selectedRank > 1))
            {
                // After any change of selection, RefreshScout runs so the reason and cost match
                // the new rank.
                _selectedRank = Mathf.Max(1, _selectedRank - 1);
                RefreshScout();
            }
            if (_skin.Button(new Rect(874, 638, 168, 40), _nextLabel, false, _selectedRank < 7))
            {
                _selectedRank = Mathf.Min(7, _selectedRank + 1);
                RefreshScout();
            }
        }

        static string BossRequirement(string key)
        {
            // Linear search by key. A key that is not found gives the no-requirement text if it is
            // empty, otherwise the custom-requirement text.
            for (int i = 0; i < BossKeys.Length; i++)
                if (BossKeys[i] == key)
                    return Tr.Get("monument_boss_requirement", global::Localization.instance.Localize(BossNames[i]));
            return Tr.Get(string.IsNullOrEmpty(key) ? "monument_no_requirement" : "monument_custom_requirement");
        }

        void FindPower(int rank)
        {
            // The locating note is set first and replaced by the failure text only when Request
            // returns false.
            _message = Tr.Get("monument_locating");
            if (!PowerLocationMap.Request(rank)) _message = Tr.Get("monument_scout_failed");
        }

        void DrawSeat(Rect row, int index)
        {
            bool selected = _selectedRank == index + 1;
            // Rows are not buttons, so clicks are caught on MouseDown; Use consumes the event so
            // controls drawn later do not also react to it.
            if (Event.current.type == EventType.MouseDown && row.Contains(Event.current.mousePosition))
            {
                _selectedRank = index + 1;
                RefreshScout();
                Event.current.Use();
            }
            _skin.Row(row, selected);
            // One style is shared by all rows, so its colour is reset on each call: gray if
            // hidden, rune if claimed, cream otherwise.
            _seatStyle.normal.textColor = !_revealed[index] ? Color.gray
                : _claimed[index] ? RunestoneGui.Rune : RunestoneGui.Cream;
            RunestoneGui.Label(new Rect(row.x + 10, row.y + 10, 32, 50), _numbers[index], _seatStyle);
            RunestoneGui.Label(new Rect(row.x + 56, row.y + 5, 510, 30), _titles[index], _skin.Strong);
            RunestoneGui.Label(new Rect(row.x + 56, row.y + 36, 290, 28), _holders[index], _holderStyle);
            RunestoneGui.Label(new Rect(row.x + 350, row.y + 37, 216, 26), _details[index], _statusStyle);
        }
    }
}
