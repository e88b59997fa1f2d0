/*
 * Runs an open conversation with one NPC. TryOpen checks for combat, collects options and takes
 * input focus, after which ConversationMenu builds the root list and the portrait starts. Update
 * closes the panel when the player dies or changes, the NPC dies or moves out of range, or the
 * player loses health, and while the panel is open it resends a hold to the NPC every half second.
 * OnGUI turns mouse and keys into marking, navigation and choices. Choose either descends into a
 * submenu or runs an answer, then recollects the options and rebuilds the menu.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Dialogue.Localization;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Foundation.Kernel;
using UnityEngine;

namespace PRIRONOR.Dialogue.Conversation
{
    /// Panel de conversación. Las opciones se recorren con la rueda, W/S o las
    /// flechas y se confirman con 1-9, Intro, E o click; Escape, Retroceso y la
    /// flecha izquierda notifican que consumen la tecla antes de volver o cerrar.
    internal sealed class ConversationPanel : MonoBehaviour, IModWindow
    {
        /// <summary>
        /// Compared as a square against the squared player–NPC distance, so anything beyond 6 units
        /// away closes the panel.
        /// </summary>
        private const float CloseDistance = 6f;
        private const float KeyDelay = 0.25f;

        internal static ConversationPanel Instance { get; private set; }

        private readonly List<ConversationOption> _options = new List<ConversationOption>(16);
        private Func<Player, string>[] _talk;
        private readonly List<MenuItem> _root = new List<MenuItem>(12);
        /// <summary>
        /// _back and _backTitles are always pushed and popped together, so each stored title
        /// matches its list; their count is the submenu depth and decides whether a back button is
        /// drawn.
        /// </summary>
        private readonly Stack<List<MenuItem>> _back = new Stack<List<MenuItem>>(4);
        private readonly Stack<string> _backTitles = new Stack<string>(4);
        /// <summary>
        /// The list being shown, either _root or a submenu's Children; Close sets it to null, and
        /// Update and OnGUI do nothing while it is null.
        /// </summary>
        private List<MenuItem> _list;
        private IFocusToken _focus;

        private Character _npc;
        private long _playerId;
        private float _openedAt;
        private float _lastHealth;
        /// <summary>
        /// _marked indexes _list, and _first is the first row of the visible window, which OnGUI
        /// adjusts so the marked row stays on screen.
        /// </summary>
        private int _marked;
        private string _name;
        private string _title;
        private string _line;
        private int _first;
        /// <summary>
        /// Kept in GUI coordinates, with the origin at the top-left, so it compares directly with
        /// Event.mousePosition.
        /// </summary>
        private Vector2 _lastMouse;
        private float _nextHold;
        /// <summary>
        /// Each hold sent from Update lasts 1.6 seconds and is resent every 0.5 seconds, so a
        /// single send covers more than three pulse intervals.
        /// </summary>
        private const float HoldPulse = 0.5f;
        private const float HoldSeconds = 1.6f;

        private void Awake()
        {
            Instance = this;
            // The lambdas read _npc when they are called, not when they are created, so one array
            // answers for whichever NPC is open at the time.
            _talk = new Func<Player, string>[]
            {
                p => ConversationAnswers.Chat(_npc, p),
                p => ConversationAnswers.Who(_npc, p),
                p => ConversationAnswers.Zone(_npc, p),
                p => ConversationAnswers.State(_npc, p),
                p => ConversationAnswers.NearestGuild(_npc, p)
            };
        }

        private void OnDisable() { Close(FocusCloseReason.PluginDisabled); }

        private void OnDestroy()
        {
            Close(FocusCloseReason.PluginDisabled);
            ConversationPortrait.Release();
            ConversationView.Release();
            if (Instance == this) Instance = null;
        }

        internal bool IsOpen { get { return _npc != null; } }

        /// <summary>
        /// Also returns true when the NPC is busy fighting: the busy line is shown and the request
        /// counts as handled, although the panel stays closed. With no options the panel opens only
        /// when talker is true. Any conversation already open is closed before focus is acquired
        /// for the new one.
        /// </summary>
        internal bool TryOpen(Character npc, Player player, bool talker)
        {
            if (npc == null || player == null || !MTFoundationPlugin.TryGetConversation(out var conversation)) return false;
            if (InCombat(npc))
            {
                Chat.instance?.SetNpcText(npc.gameObject, Vector3.up * 2.0f, 20f, 4f, npc.GetHoverName(),
                    Tr.GetRandom("conv_busy_combat"), false);
                return true;
            }

            _options.Clear();
            conversation.Collect(npc, player, _options);
            if (_options.Count == 0 && !talker) return false;

            if (!MTFoundationPlugin.TryGetFocus(out var focus)) return false;
            Close(FocusCloseReason.UserDismissed);
            _focus = focus.Acquire(this);
            // If focus cannot be taken or is not active, the open is abandoned and the partial
            // state is undone.
            if (_focus == null || !_focus.IsActive) { Close(FocusCloseReason.PluginDisabled); return false; }
            _npc = npc;
            _playerId = player.GetPlayerID();
            _lastHealth = player.GetHealth();
            _openedAt = Time.unscaledTime;
            _name = npc.GetHoverName();
            _line = conversation.Greeting(npc, player) ?? Tr.Get("conv_greeting", player.GetPlayerName());
            ConversationAnswers.Face(npc, player, null);
            _nextHold = 0f;

            // El saludo se dice arriba, sobre el NPC, el tiempo que tarda en
            // leerse.
            Chat.instance?.SetNpcText(npc.gameObject, Vector3.up * 2f, 20f, 6f, _name, _line, false);
            Rebuild();
            ConversationPortrait.StartPortrait(npc);
            // Input.mousePosition starts at the bottom-left while GUI starts at the top-left;
            // flipping y keeps the first repaint from reading an unmoved pointer as a move.
            _lastMouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            return true;
        }

        /// <summary>
        /// Every rebuild returns to the root with the first option marked and no history; after an
        /// answer, Choose restores the submenu itself.
        /// </summary>
        private void Rebuild()
        {
            ConversationMenu.Build(_options, _talk, _root);
            if (_npc != null) ConversationView.Prepare(_npc, _root);
            _back.Clear();
            _backTitles.Clear();
            _list = _root;
            _title = null;
            _marked = 0;
            _first = 0;
        }

        private static bool InCombat(Character npc)
        {
            // InAttack cubre el golpe en curso; el objetivo cubre el tiempo
            // entre ataques.
            var ai = npc.GetBaseAI() as MonsterAI;
            var target = ai != null ? ai.GetTargetCreature() : null;
            // The shared rules decide from three facts: an attack in progress, a living target of
            // the monster AI, and what the world probe reports within 12 units.
            return Rules.ConversationStateRules.BlocksTalk(npc.InAttack(), target != null && !target.IsDead(),
                Runtime.WorldProbe.Enemies(npc, 12f));
        }

        /// <summary>
        /// Can run when nothing is open, because the hold is sent only when an NPC is set. That
        /// hold lasts 0 seconds, replacing the pulsed 1.6-second ones from Update.
        /// </summary>
        public void Close(FocusCloseReason reason)
        {
            if (_npc != null) Net.ConversationHold.Send(_npc, _npc.transform.position, 0f);
            ConversationPortrait.StopPortrait();
            _npc = null;
            _list = null;
            _root.Clear();
            ConversationView.ClearContent();
            _back.Clear();
            _backTitles.Clear();
            _focus?.Dispose();
            _focus = null;
        }

        private void Update()
        {
            if (_list == null) return;
            // A list with no NPC means the NPC object has gone away or been destroyed, so the
            // panel closes.
            if (_npc == null) { Close(FocusCloseReason.UserDismissed); return; }

            var player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.GetPlayerID() != _playerId)
            { Close(FocusCloseReason.PlayerDeath); return; }
            if (_npc == null || _npc.IsDead() || (_npc.transform.position - player.transform.position).sqrMagnitude > CloseDistance * CloseDistance)
            { Close(FocusCloseReason.UserDismissed); return; }

            var health = player.GetHealth();
            // Any drop of more than half a point since the last frame, for example from 100 to 99,
            // closes the conversation; gains and smaller drops only update the reference value.
            if (health < _lastHealth - 0.5f)
            { Close(FocusCloseReason.UserDismissed); return; }
            _lastHealth = health;

            if (Time.unscaledTime >= _nextHold)
            {
                _nextHold = Time.unscaledTime + HoldPulse;
                Net.ConversationHold.Send(_npc, player.transform.position, HoldSeconds);
            }

            // Escape is read both through Unity input and through ZInput. HandleKey only consumes
            // the Escape key event, so the back-or-close step runs once, here.
            if (Input.GetKeyDown(KeyCode.Escape) || (ZInput.instance != null && ZInput.GetKeyDown(KeyCode.Escape, false)))
            {
                MTFoundationPlugin.NotifyEscapeConsumed();
                if (!Back()) Close(FocusCloseReason.Escape);
            }
        }

        private void Choose(int index, Player player)
        {
            if (_list == null || index < 0 || index >= _list.Count) return;
            var item = _list[index];

            // Goodbye is checked before availability, so leaving is always possible.
            if (item.Goodbye)
            {
                if (_npc != null)
                {
                    var farewell = Tr.GetRandom("conv_farewell", player != null ? player.GetPlayerName() : "");
                    Chat.instance?.SetNpcText(_npc.gameObject, Vector3.up * 2f, 20f, 4f, _npc.GetHoverName(), farewell, false);
                    _npc.GetComponent<ZSyncAnimation>()?.SetTrigger("emote_wave");
                }
                Close(FocusCloseReason.UserDismissed);
                return;
            }
            if (!item.Available) return;
            // Descending saves the current list and title so that Back can return exactly one
            // level.
            if (item.IsSubmenu)
            {
                _back.Push(_list);
                _backTitles.Push(_title);
                _list = item.Children;
                _title = item.Title;
                ConversationView.SetTitle(_title);
                _marked = 0;
                _first = 0;
                return;
            }
            if (!item.Available || item.Choose == null) return;

            var answer = item.Choose(player);
            // A null answer ends the conversation instead of showing a line.
            if (answer == null) { Close(FocusCloseReason.UserDismissed); return; }

            _line = answer;
            if (_npc != null)
            {
                // La réplica se dice arriba, en la escena, y se vuelve a elegir.
                Chat.instance?.SetNpcText(_npc.gameObject, Vector3.up * 2f, 20f, 6f, _npc.GetHoverName(), answer, false);
            }
            if (_npc == null) return;

            // El menú se reconstruye entero, así que se vuelve al submenú en
            // que se estaba y se conserva la opción marcada.
            var remembered = _title;
            var rememberedMark = _marked;
            _options.Clear();
            if (MTFoundationPlugin.TryGetConversation(out var conversation)) conversation.Collect(_npc, player, _options);
            Rebuild();
            if (remembered == null) { _marked = Mathf.Min(rememberedMark, _list.Count - 1); return; }
            for (var i = 0; i < _root.Count; i++)
            {
                if (!_root[i].IsSubmenu || _root[i].Title != remembered) continue;
                _back.Push(_root);
                _backTitles.Push(null);
                _list = _root[i].Children;
                _title = remembered;
                ConversationView.SetTitle(_title);
                _marked = Mathf.Min(rememberedMark, _list.Count - 1);
                return;
            }
        }

        /// Vuelve al menú padre y pone la marca en su primera opción.
        private bool Back()
        {
            // Returns false at the root; callers take that as the signal to close instead.
            if (_back.Count == 0) return false;
            _list = _back.Pop();
            _title = _backTitles.Pop();
            ConversationView.SetTitle(_title);
            _marked = 0;
            _first = 0;
            return true;
        }

        private void OnGUI()
        {
            if (_npc == null || _list == null) return;
            var player = Player.m_localPlayer;
            if (player == null) return;

            ConversationView.EnsureStyle();
            var e = Event.current;
            if (e.type == EventType.KeyDown && HandleKey(e.keyCode, player))
            { e.Use(); return; }

            // Solo las opciones que caben se muestran; el resto se alcanza
            // desplazando la marca.
            var window = ConversationView.Bounds(_list.Count);
            var visible = ConversationView.Capacity(window);
            // Keeps the marked row inside the window by holding _first between _marked - visible +
            // 1 and _marked, then stops it from running past the end. Example: 5 visible rows, 8
            // options, _marked 7 and _first 0 give _first 3, which shows rows 3 to 7.
            _first = Mathf.Clamp(_first, Mathf.Max(0, _marked - visible + 1), Mathf.Max(0, _marked));
            _first = Mathf.Min(_first, Mathf.Max(0, _list.Count - visible));

            var hit = ConversationView.HitTest(window, e.mousePosition, _first, _list.Count);
            // El puntero solo marca una opción cuando el ratón se ha movido de
            // verdad; quieto, manda la rueda.
            if (e.type == EventType.Repaint && e.mousePosition != _lastMouse)
            {
                _lastMouse = e.mousePosition;
                if (hit >= 0) _marked = hit;
            }
            // The wheel moves one step per event and stops at both ends, unlike W/S and the
            // arrows, which wrap around.
            if (e.type == EventType.ScrollWheel && window.Contains(e.mousePosition))
            {
                _marked = Mathf.Clamp(_marked + (e.delta.y > 0 ? 1 : -1), 0, _list.Count - 1);
                e.Use();
            }
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                // When a parent list exists, a click on the back button area is checked before any
                // option row.
                if (_back.Count > 0 && ConversationView.BackBounds(window).Contains(e.mousePosition))
                { Back(); e.Use(); return; }
                if (hit >= 0) { _marked = hit; Choose(hit, player); e.Use(); return; }
            }

            if (e.type != EventType.Repaint) return;
            // A lower GUI.depth draws on top, so the menu appears above GUI with higher depth; the
            // previous depth is restored afterwards for the rest of the GUI.
            var depth = GUI.depth;
            GUI.depth = -50;
            ConversationView.Draw(_list, _marked, _first, _back.Count > 0, _openedAt);
            GUI.depth = depth;
        }

        /// <summary>
        /// A true result makes OnGUI use the event and stop for that event. With an empty list no
        /// key is handled.
        /// </summary>
        private bool HandleKey(KeyCode key, Player player)
        {
            var count = _list.Count;
            if (count == 0) return false;
            switch (key)
            {
                case KeyCode.Escape:
                    // La tecla ya se atiende en Update; aquí solo se consume.
                    return true;
                case KeyCode.Backspace:
                case KeyCode.LeftArrow:
                    MTFoundationPlugin.NotifyEscapeConsumed();
                    if (!Back()) Close(FocusCloseReason.Escape);
                    return true;
                // Up wraps around: with 4 options, moving up from 0 gives (0 - 1 + 4) % 4 = 3.
                case KeyCode.W: case KeyCode.UpArrow: _marked = (_marked - 1 + count) % count; return true;
                case KeyCode.S: case KeyCode.DownArrow: _marked = (_marked + 1) % count; return true;
                case KeyCode.Alpha1: case KeyCode.Alpha2: case KeyCode.Alpha3: case KeyCode.Alpha4: case KeyCode.Alpha5:
                case KeyCode.Alpha6: case KeyCode.Alpha7: case KeyCode.Alpha8: case KeyCode.Alpha9:
                    // 1-9 es la fila de la ventana, no del menú entero.
                    var digit = _first + ((int)key - (int)KeyCode.Alpha1);
                    // Digits count from the first visible row, so with _first at 3, key 2 picks
                    // index 4. Digits past the end, and any confirmation within 0.25 seconds of
                    // opening, are consumed without effect.
                    if (digit >= count || Time.unscaledTime - _openedAt < KeyDelay) return true;
                    _marked = digit; Choose(digit, player); return true;
                case KeyCode.Return: case KeyCode.E: case KeyCode.KeypadEnter:
                    if (Time.unscaledTime - _openedAt < KeyDelay) return true;
                    Choose(_marked, player); return true;
            }
            return false;
        }
    }
}
