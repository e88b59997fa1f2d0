/*
 * Runs the companion dialogue loop as a Unity component. Every three seconds it finds characters
 * with a dialogue profile and tracks each one as a Speaker. Each frame it evaluates up to three
 * speakers in turn, choosing a situation from what FactCollector gathered and picking a phrase.
 * Chosen lines go through Say into a pending queue with a reaction delay, and Release sends them
 * over DialogueRpc once they are due, checking their conditions again first. Joke replies, player
 * emotes (ReactToEmote) and NPC facts (OnFactDetail) feed the same Say path, and ResetSession
 * clears all per-world state when the component is disabled.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using PRIRONOR.Dialogue.Kernel;
using PRIRONOR.Dialogue.Localization;
using PRIRONOR.Dialogue.Net;
using PRIRONOR.Dialogue.Rules;
using PRIRONOR.Foundation.Npc;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Dialogue.Runtime
{
    /// <summary>
    /// The only place dialogue lives. It observes, decides and speaks; it never
    /// touches movement, combat or follow.
    /// </summary>
    internal sealed class DialogueDirector : MonoBehaviour
    {
        /// <summary>The phrase address space.</summary>
        internal static readonly PhraseSelector Selector = new PhraseSelector(Tr.LineKeys);

        /// <summary>
        /// Random source handed to DialogueRules.Choose and Selector.Pick as a delegate; it returns
        /// Unity's Random.value, between 0 and 1.
        /// </summary>
        private static readonly System.Func<double> Random01 = () => Random.value;
        /// <summary>
        /// Unity's overloaded == makes a destroyed Character compare equal to null, so this also
        /// matches bodies that have been destroyed.
        /// </summary>
        private static readonly System.Predicate<Character> IsGone = c => c == null;

        /// <summary>
        /// _byBody and _speakers hold the same Speaker objects: the map finds a speaker by body and
        /// the list gives the round-robin order. Discover and OnFactDetail add to both, and
        /// Discover prunes both.
        /// </summary>
        private readonly Dictionary<Character, Speaker> _byBody = new Dictionary<Character, Speaker>();
        private readonly List<Speaker> _speakers = new List<Speaker>();
        /// <summary>
        /// Characters already checked and found to have no dialogue profile, so ProfileRecognizer
        /// is not run on them again.
        /// </summary>
        private readonly HashSet<Character> _silent = new HashSet<Character>();
        /// <summary>
        /// Leader id mapped to the time any member of that group last queued a line; Evaluate reads
        /// it for the 4-second group window.
        /// </summary>
        private readonly Dictionary<long, float> _lastGroup = new Dictionary<long, float>();
        private readonly List<Pending> _pending = new List<Pending>(16);
        private readonly List<Reply> _replies = new List<Reply>(4);
        private readonly LineContext _ctx = new LineContext();
        /// <summary>
        /// Starts far in the past, so before any line is queued, Max(t, _lastGlobal + 4f) in
        /// ReactToEmote resolves to t.
        /// </summary>
        private float _lastGlobal = -100f;
        /// <summary>
        /// Indexed by clamped trust level: level 5 gives "nivel3" and -1 gives "nivel0".
        /// </summary>
        private static readonly string[] TrustShades = { "nivel0", "nivel1", "nivel2", "nivel3" };
        /// <summary>
        /// Position i is the situation opened by the fact kind whose integer value is i, so
        /// reordering changes the mapping; OnFactDetail rejects kinds at or beyond the array's
        /// length.
        /// </summary>
        private static readonly Situation[] FactSituations =
        {
            Situation.Heal, Situation.Drink, Situation.Cast, Situation.Patrol,
            Situation.Chat, Situation.Cook, Situation.Fish, Situation.Mourn, Situation.TokiCall,
        };

        /// <summary>
        /// Next time Discover is due; Update and ReactToEmote both read and advance it.
        /// </summary>
        private float _discoverAt;
        /// <summary>
        /// Round-robin cursor into _speakers.
        /// </summary>
        private int _turn;
        /// <summary>
        /// Subscription handle from the Foundation fact source; disposed in OnDisable.
        /// </summary>
        private System.IDisposable _factLease;
        /// <summary>
        /// Set once ConversationView has been warmed, which happens the first time a local player
        /// exists.
        /// </summary>
        private bool _warmed;

        /// <summary>The running director; null while no game world is loaded.</summary>
        internal static DialogueDirector Instance { get; private set; }

        private void OnEnable()
        {
            Instance = this;
            if (PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetNpcFacts(out var facts))
                _factLease = facts.Listen(OnFactDetail);
        }

        private void OnDisable()
        {
            _factLease?.Dispose();
            _factLease = null;
            // Clears Instance only if it still points here, so a different director that has since
            // become Instance keeps it.
            if (ReferenceEquals(Instance, this))
                Instance = null;
            ResetSession();
        }

        /// <summary>
        /// Clears speaker tracking, both queues, and the static FactCollector and Selector state;
        /// _lastGlobal, _discoverAt and _turn keep their values.
        /// </summary>
        internal void ResetSession()
        {
            _byBody.Clear();
            _speakers.Clear();
            _silent.Clear();
            _lastGroup.Clear();
            _pending.Clear();
            _replies.Clear();
            FactCollector.ResetSession();
            Selector.Reset();
        }

        internal void OnDeath(Character dead) =>
            DeathFacts.OnDeath(dead, _speakers, _byBody, this);

        private void Update()
        {
            if (!DialogueConfig.Enabled.Value || ZNet.instance == null) return;
            var now = Time.time;

            // Discovery runs at most every three seconds rather than every frame.
            if (now >= _discoverAt)
            {
                _discoverAt = now + 3f;
                if (!_warmed && Player.m_localPlayer != null)
                {
                    _warmed = true;
                    PRIRONOR.Dialogue.Conversation.ConversationView.Warm();
                }
                Discover(now);
            }

            Replies(now);
            Release(now);

            // Evaluates at most three speakers per frame. _turn advances before it is read, so
            // with 5 speakers and _turn at 4 the next one is index 0; the modulo also handles a
            // list that shrank, and with no speakers the loop never divides by zero.
            var count = _speakers.Count;
            for (var step = 0; step < 3 && step < count; step++)
            {
                _turn = (_turn + 1) % count;
                var e = _speakers[_turn];
                if (now < e.EvaluateAt) continue;
                // A spoken-to or skipped speaker is next evaluated 0.9 to 1.1 seconds later,
                // jittered so speakers do not fall into step.
                e.EvaluateAt = now + 0.9f + Random.value * 0.2f;
                Evaluate(e, now);
            }
        }

        /// <summary>Tracks NPC materialised since the last pass.</summary>
        private void Discover(float t)
        {
            // Walks backwards so RemoveAt does not shift entries that are still to be visited.
            for (var i = _speakers.Count - 1; i >= 0; i--)
            {
                if (_speakers[i].Body != null) continue;
                _byBody.Remove(_speakers[i].Body);
                _speakers.RemoveAt(i);
            }

            // Bounded: characters without a dialogue profile are remembered so they
            // are not recognised again on every pass.
            if (_silent.Count > 512) _silent.Clear();
            _silent.RemoveWhere(IsGone);

            // Any character not yet tracked or marked silent is checked for a profile.
            var all = Character.GetAllCharacters();
            for (var i = 0; i < all.Count; i++)
            {
                var c = all[i];
                if (c == null || _byBody.ContainsKey(c) || _silent.Contains(c)) continue;

                var profile = ProfileRecognizer.Of(c, Selector);
                if (profile == null)
                    _silent.Add(c);
                else
                {
                    var speaker = new Speaker
                    {
                        Body = c,
                        Profile = profile,
                        View = c.GetComponent<ZNetView>(),
                        Ai = c.GetComponent<MonsterAI>(),
                        Animation = c.GetComponent<ZSyncAnimation>(),
                        Animator = c.GetComponentInChildren<Animator>(),
                        EvaluateAt = t + 1f + Random.value,
                    };
                    _byBody[c] = speaker;
                    _speakers.Add(speaker);
                }
            }
        }

        /// <summary>
        /// Turns perception into speech. Every situation is paid for by
        /// <see cref="FactCollector"/>.
        /// </summary>
        private void Evaluate(Speaker e, float t)
        {
            // Collect fills _ctx and e.Active; a false return skips this speaker for this turn.
            if (!FactCollector.Collect(e, t, _ctx, _speakers)) return;

            // A leader who speaks draws the group into an exchange: after their call,
            // any close companion joins in for a few seconds.
            if (e.LeaderId != 0 && _lastGroup.TryGetValue(e.LeaderId, out var together) && t - together < 4f)
                DialogueRules.KeepAtLeast(e.Active, 85);

            // While the local player is the listener and WorldProbe reports them busy, the active
            // set goes through KeepAtLeast with threshold 70.
            if (_ctx.Listener != null && _ctx.Listener == Player.m_localPlayer && WorldProbe.LocalBusy())
                DialogueRules.KeepAtLeast(e.Active, 70);

            var sit = DialogueRules.Choose(e.Active, e.ReadyAt, t, e.LastSaid, _lastGlobal,
                _ctx.InCombat, DialogueConfig.Chattiness.Value, Random01);
            // A negative result means no situation was chosen this turn.
            if (sit < 0) return;
            var situation = (Situation)sit;

            string shade = null;
            string arg;
            var mix = false;

            var listener = _ctx.Listener != null
                ? _ctx.Listener.GetPlayerName()
                : string.Empty;
            // Resolve the listener from the leader, then from the pack's follow
            // pointer, then fall back to the nearby local player.
            if (string.IsNullOrEmpty(listener) && e.Leader != null)
                listener = e.Leader.GetPlayerName();
            if (string.IsNullOrEmpty(listener) && e.Body != null)
            {
                var leader = ProfileRecognizer.LeaderOf(e.Body);
                if (leader != 0L)
                {
                    var p = Player.GetPlayer(leader);
                    if (p != null) listener = p.GetPlayerName();
                }
                // The last fallback is the local player, but only within 25 metres of the body.
                if (string.IsNullOrEmpty(listener) && Player.m_localPlayer != null &&
                    Vector3.Distance(Player.m_localPlayer.transform.position, e.Body.transform.position) < 25f)
                    listener = Player.m_localPlayer.GetPlayerName();
            }

            switch (situation)
            {
                case Situation.Cast:
                    // The cast name is cleared once it has been read, so it fills only one line.
                    arg = e.CastName ?? string.Empty;
                    e.CastName = null;
                    break;
                case Situation.Boss:
                    arg = _ctx.BossArg ?? string.Empty;
                    break;
                case Situation.BossDefeated:
                    arg = e.BossDefeatedName ?? string.Empty;
                    break;
                case Situation.Biome:
                    shade = _ctx.BiomeShade;
                    // The argument is a "$biome_" token built from the shade, or empty when there
                    // is no shade.
                    arg = shade != null ? "$biome_" + shade : string.Empty;
                    break;
                case Situation.Memory:
                    shade = _ctx.RecallShade;
                    arg = _ctx.RecallArg;
                    break;
                case Situation.Trust:
                    shade = TrustShade(_ctx.Trust);
                    arg = listener;
                    break;
                case Situation.Greeting:
                    if (WorldProbe.IsNight())
                        shade = "noche";
                    // Prefer the greetable player.
                    arg = e.Greetable != null ? e.Greetable.GetPlayerName() : listener;
                    break;
                case Situation.Ship:
                    shade = DialogueRules.ShipShade(e.SetSail, e.Body.IsSwimming(), WorldProbe.Wind());
                    arg = listener;
                    break;
                case Situation.Follow:
                case Situation.Reunion:
                case Situation.Campfire:
                    // Familiarity makes a companion more personal with the player
                    // they have chosen to stay near.
                    if (_ctx.Trust >= 2)
                    {
                        shade = "amigo";
                        mix = true;
                    }
                    arg = listener;
                    break;
                case Situation.LeaderBack:
                    // Mourning takes precedence over the friendship shade.
                    if (e.Mourning)
                        shade = "muerte";
                    else if (_ctx.Trust >= 2)
                    {
                        shade = "amigo";
                        mix = true;
                    }
                    arg = listener;
                    break;
                case Situation.EndHard:
                    // The fallen-ally flag is consumed so "luto" is used once.
                    if (e.AllyFell)
                    {
                        shade = "luto";
                        e.AllyFell = false;
                    }
                    arg = listener;
                    break;
                default:
                    arg = listener;
                    break;
            }

            // Say returns false when no phrase key was found; nothing is then consumed or
            // recorded.
            if (!Say(e, situation, shade, arg, t, mix)) return;
            // Say has already copied the fact window into the pending line, so zeroing it here
            // does not cancel that line.
            e.FactUntil[sit] = 0f; // consumed: the advisory does not outlive its event
            AfterSaid(e, situation, t);
        }

        private static string TrustShade(int level)
            => TrustShades[Mathf.Clamp(level, 0, TrustShades.Length - 1)];

        /// <summary>
        /// Bookkeeping for each situation, run only after a line was actually queued.
        /// </summary>
        private void AfterSaid(Speaker e, Situation s, float t)
        {
            switch (s)
            {
                case Situation.LeaderDied: e.LeaderDeathSaid = true; break;
                case Situation.Biome: e.PreviousBiome = e.NewBiome; break;
                case Situation.Joke: AskReply(e, t); break;
                // The bond line changes value, so it is offered once per reached level.
                case Situation.Trust:
                    // Records the trust level reached, in memory, when _ctx.Memory is valid.
                    if (_ctx.Memory.Valid) _ctx.Memory.TrustTold(_ctx.Trust);
                    break;
                // One condolence per loss; the recovered leader is the new anchor.
                case Situation.LeaderBack when e.Mourning:
                    e.Mourning = false;
                    // The fallen-leader flag is also cleared on the networked ZDO, not only on the
                    // Speaker.
                    e.View.GetZDO().Set(CompanionMemory.HLeaderFallen, false);
                    break;
                case Situation.Ship:
                    e.SetSail = false;
                    break;
                // A companion greets a returning player once.
                case Situation.Greeting when e.Greetable != null:
                    // Records the time of the greeting under that player's id.
                    e.Greeted[e.Greetable.GetPlayerID()] = t;
                    break;
                case Situation.BossDefeated:
                    // Named once; keeping the name would let it leak into every
                    // later line's listener slot.
                    e.BossDefeatedName = null;
                    break;
            }
        }

        /// <summary>
        /// Reserves the line, then enqueues it for release after a reaction delay.
        /// The line is reserved here, not on send.
        /// </summary>
        internal bool Say(Speaker e, Situation s, string shade, string arg, float t, bool mix,
            string gesture = null, Player emotePlayer = null)
        {
            string key = null;
            // Half of the ambient chatter re-weaves a fact built for this body and
            // the local player.
            if (s == Situation.Ambient || s == Situation.Anecdote)
            {
                // For Ambient and Anecdote, half of the calls try a dynamic phrase first; the
                // "raw:" prefix marks the key as text built here rather than a phrase key.
                if (Random.value < 0.50f && e.Body != null)
                {
                    var dyn = DynamicPhraseBuilder.Build(e.Body, Player.m_localPlayer);
                    if (!string.IsNullOrEmpty(dyn))
                        key = "raw:" + dyn;
                }
            }
            if (key == null)
                key = Selector.Pick(e.Profile, s, shade, t, mix, Random01);
            if (key == null) return false;

            // Priority 70 or higher counts as urgent: it gets the urgent reaction delay and does
            // not move _lastGlobal.
            var priority = DialogueRules.Defs[(int)s].Priority;
            e.LastSaid = t;
            if (e.LeaderId != 0) _lastGroup[e.LeaderId] = t;
            if (priority < 70) _lastGlobal = t;

            _pending.Add(new Pending
            {
                Who = e,
                Key = key,
                Arg = arg ?? string.Empty,
                Priority = priority,
                Situation = s,
                Gesture = gesture,
                EmotePlayer = emotePlayer,
                ExpiresAt = e.FactUntil[(int)s],
                At = t + DialogueRules.Reaction(priority >= 70, Random.value),
            });
            return true;
        }

        /// <summary>
        /// Walks the queue backwards so RemoveAt is safe; a due line is removed whether or not it
        /// is finally sent.
        /// </summary>
        private void Release(float t)
        {
            for (var i = _pending.Count - 1; i >= 0; i--)
            {
                var p = _pending[i];
                if (t < p.At) continue;
                _pending.RemoveAt(i);

                var s = p.Who;
                // Only a living speaker whose object this client owns sends the line.
                if (!s.Alive || !s.IsOwner) continue;
                // Delayed lines can arrive after the moment that justified them.
                if (p.ExpiresAt > 0f && t >= p.ExpiresAt) continue;

                // A deferred line can become unsafe before it leaves the host, so
                // it is checked again at release time.
                if (p.Situation == Situation.Emote && !CanReact(s, p.EmotePlayer)) continue;
                // A returned blow-kiss is checked again against both models at release time.
                if (p.Gesture == "emote_blowkiss" && !MayReturnAffection(s.Body, p.EmotePlayer)) continue;
                // Background lines are not released while the body is in danger.
                if (p.Situation >= Situation.Patrol && WorldProbe.InDanger(s.Body, 18f)) continue;

                // Sent under the speaker's ZDO id, with the key, argument and priority.
                DialogueRpc.Send(s.View.GetZDO().m_uid, p.Key, p.Arg, p.Priority);
                // An explicit gesture trigger wins; otherwise GesturePresenter picks one from the
                // situation.
                if (p.Gesture != null)
                    s.Animation?.SetTrigger(p.Gesture);
                else
                    PRIRONOR.Dialogue.Presentation.GesturePresenter.Play(s, p.Situation);
            }
        }

        /// <summary>
        /// Only jokers in a group get a reply, with a 30% chance. The first living, owned group
        /// member with a leader within 12 metres (144 is 12 squared) is queued to answer 2.5
        /// seconds later, and at most one reply is queued.
        /// </summary>
        private void AskReply(Speaker joker, float t)
        {
            if (joker.LeaderId == 0 || Random.value > 0.3f) return;
            for (var i = 0; i < _speakers.Count; i++)
            {
                var o = _speakers[i];
                if (ReferenceEquals(o, joker) || !o.Alive || o.LeaderId != joker.LeaderId) continue;
                if (o.Leader == null || !o.IsOwner) continue;
                if ((o.Body.transform.position - joker.Body.transform.position).sqrMagnitude > 144f) continue;
                _replies.Add(new Reply
                {
                    Who = o,
                    JokerProfile = joker.Profile,
                    At = t + 2.5f,
                });
                return;
            }
        }

        private void Replies(float t)
        {
            for (var i = _replies.Count - 1; i >= 0; i--)
            {
                var r = _replies[i];
                if (t < r.At) continue;
                _replies.RemoveAt(i);

                var who = r.Who;
                // The reply is dropped if the replier spoke within the last 2 seconds.
                if (!who.Alive || !who.IsOwner || t - who.LastSaid < 2f) continue;
                // The joker's profile is passed as the shade only when it differs from the
                // replier's own profile.
                Say(who, Situation.Reply, r.JokerProfile != who.Profile ? r.JokerProfile : null,
                    string.Empty, t, false);
            }
        }

        /// <summary>
        /// Entry point for player emotes. Nearby NPC that can react answer with a
        /// gesture; at most one of them also speaks per emote.
        /// </summary>
        internal void ReactToEmote(Player player, string emote)
        {
            if (!DialogueConfig.Enabled.Value || player == null || player.IsDead()) return;
            if (string.IsNullOrEmpty(emote)) return;
            var speakerModel = EmoteModel(player);
            var t = Time.time;
            // At most one acknowledger speaks per event; the rest answer with the
            // gesture alone.
            var spoke = false;
            // The spoken answer waits until at least 4 seconds after the last global line: with
            // _lastGlobal at 10 and t at 12, utterAt is 14, and Say uses it as both LastSaid and
            // the base of the reaction delay.
            var utterAt = Mathf.Max(t, _lastGlobal + 4f);

            // Runs a due discovery first, so characters that appeared recently can react to this
            // emote.
            if (t >= _discoverAt)
            {
                _discoverAt = t + 3f;
                Discover(t);
            }

            for (var i = 0; i < _speakers.Count; i++)
            {
                var e = _speakers[i];
                if (!e.IsOwner || t < e.EmoteReadyAt || !CanReact(e, player)) continue;

                var response = EmoteResponseRules.For(emote, EmoteModel(e.Body), speakerModel);
                // The 10-second cooldown applies whether this NPC speaks or only gestures.
                e.EmoteReadyAt = t + 10f;

                // The first NPC whose Say succeeds speaks. If Say finds no key, that NPC only
                // gestures and a later one may still speak.
                if (!spoke && Say(e, Situation.Emote, response.PhraseShade,
                        player.GetPlayerName(), utterAt, false, response.GestureTrigger, player))
                    spoke = true;
                else
                    e.Animation?.SetTrigger(response.GestureTrigger);
            }
        }

        /// <summary>
        /// Returns the model index from VisEquipment, or -1 when the body, equipment or a valid
        /// view is missing.
        /// </summary>
        private static int EmoteModel(Character body)
        {
            var equipment = body != null ? body.GetComponent<VisEquipment>() : null;
            var view = body != null ? body.GetComponent<ZNetView>() : null;
            return equipment != null && view != null && view.IsValid() ? equipment.GetModelIndex() : -1;
        }

        /// <summary>
        /// Whether an affectionate gesture may be returned, judged by the models of
        /// the NPC and the player.
        /// </summary>
        private static bool MayReturnAffection(Character npc, Player player)
            => EmoteResponseRules.MayReturnAffection(EmoteModel(npc), EmoteModel(player));

        /// <summary>
        /// Rejects an NPC that is busy, moving faster than 2.5 m/s (6.25 is 2.5 squared), in an
        /// emote state, hostile, more than 12 metres away, in combat or a forced return, or near
        /// danger. The line-of-sight check comes last.
        /// </summary>
        private static bool CanReact(Speaker speaker, Player player)
        {
            var npc = speaker.Body;
            if (!speaker.Alive || player == null || player.IsDead() || speaker.Animation == null ||
                speaker.Animator == null ||
                npc.GetComponent<NpcHumanAppearance>() == null || npc.InAttack() || npc.IsSwimming() ||
                !npc.IsOnGround() || npc.IsSitting() || npc.GetVelocity().sqrMagnitude > 6.25f ||
                speaker.Animator.GetCurrentAnimatorStateInfo(0).IsTag("emote") ||
                BaseAI.IsEnemy(npc, player)) return false;
            var reactions = npc.GetComponent<INpcEmoteReactions>();
            if (reactions != null && !reactions.CanReactToPlayerEmotes) return false;
            var playerPos = ((Component)player).transform.position;
            var npcPos = ((Component)npc).transform.position;
            if ((npcPos - playerPos).sqrMagnitude > 144f) return false; // >12 m
            // the NPC's arbitrator must not be in combat or a forced return
            if (speaker.Ai != null &&
                PRIRONOR.Foundation.Npc.NpcArbitratorRegistry.TryGet(speaker.Ai.GetInstanceID(), out var arb))
            {
                var intent = arb.CurrentIntent;
                if (intent == NpcIntentKind.Combat || intent == NpcIntentKind.ForcedReturn)
                    return false;
            }
            if (WorldProbe.InDanger(npc, 18f)) return false;
            return speaker.Ai == null || ((BaseAI)speaker.Ai).CanSeeTarget(player);
        }

        /// <summary>
        /// Records a fact as a timed situation window on the owning client, creating a speaker if
        /// needed; returns false when the fact is ignored.
        /// </summary>
        private bool OnFactDetail(Character npc, NpcFactKind kind, string detail)
        {
            var category = (int)kind;
            if (!DialogueConfig.Enabled.Value || npc == null || npc.IsDead() || category < 0 || category >= FactSituations.Length)
                return false;
            var view = npc.GetComponent<ZNetView>();
            // Only the owner records facts, and only when something within 35 metres can hear.
            if (view == null || !view.IsValid() || !view.IsOwner()
                || !WorldProbe.HasListeners(npc.transform.position, 35f))
                return false;
            if (!_byBody.TryGetValue(npc, out var speaker))
            {
                var profileKey = ProfileRecognizer.Of(npc, Selector);
                if (profileKey == null) return false;
                speaker = new Speaker
                {
                    Body = npc,
                    View = view,
                    Ai = npc.GetComponent<MonsterAI>(),
                    Profile = profileKey,
                    Animation = npc.GetComponent<ZSyncAnimation>(),
                    Animator = npc.GetComponentInChildren<Animator>(),
                };
                _byBody.Add(npc, speaker);
                _speakers.Add(speaker);
            }
            var s = FactSituations[category];
            // A background situation, from Patrol onward, stays open 12 seconds and any other for
            // 4; a fact at t=50 is open until 62 or 54 respectively.
            speaker.FactUntil[(int)s] = Time.time + (s >= Situation.Patrol ? 12f : 4f);
            if (s == Situation.Cast && !string.IsNullOrEmpty(detail))
                speaker.CastName = detail;
            return true;
        }

        /// <summary>
        /// Same as OnFactDetail with no detail, so no cast name is recorded.
        /// </summary>
        private bool OnFact(Character npc, NpcFactKind kind) => OnFactDetail(npc, kind, null);

        /// <summary>
        /// A line queued by Say: it is sent at At unless it has expired by ExpiresAt or failed the
        /// checks made in Release.
        /// </summary>
        private struct Pending
        {
            public Speaker Who;
            public string Key;
            public string Arg;
            public int Priority;
            public float At;
            public float ExpiresAt;
            public Situation Situation;
            public string Gesture;
            public Player EmotePlayer;
        }

        /// <summary>
        /// A queued joke reply that Replies turns into a Reply line once At has passed.
        /// </summary>
        private struct Reply
        {
            public Speaker Who;
            public string JokerProfile;
            public float At;
        }
    }
}
