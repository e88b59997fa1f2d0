/*
 * Samples one companion's surroundings on each evaluation and turns them into the Speaker's
 * per-situation Active flags plus a LineContext, for the rule engine to choose from. Collect is
 * the entry point: it consumes the pending kill flags and stops for dead, unowned, hostile or
 * unheard companions. It then runs the combat tracker, the leader or stranger checks and the sky
 * checks, most of which fire on a change by comparing fresh samples with the Speaker's Was fields.
 * Timed facts held in FactUntil are folded back into Active at the end. Reunions, Bosses and
 * Recalls are static and shared by every companion, and ResetSession empties Reunions.
 */
using PRIRONOR.Dialogue.Rules;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Npc;
using System;
using System.Collections.Generic;
using UnityEngine;

/*
 * The companion's observing half. Nothing here decides what to say. It samples the
 * world around a companion and returns a table of facts, and the pure rule engine picks a
 * line from that table.
 */
namespace PRIRONOR.Dialogue.Runtime
{
    internal static class FactCollector
    {
        /// <summary>
        /// Compared against squared distance in Collect, so 30 means 900 in sqrMagnitude.
        /// </summary>
        private const float FollowRange = 30f;
        /// <summary>
        /// Squared in OrstedNear: a living Orsted speaker within 18 units (324 squared) raises the
        /// Orsted situation.
        /// </summary>
        private const float OrstedFear = 18f;
        /* Situations from this index on only hold while the companion is out of combat. */
        private const int CalmOnlyFrom = 43;

        /* When each companion last had its leader near; cleared with the session. */
        private static readonly Dictionary<ZDOID, float> Reunions = new Dictionary<ZDOID, float>();

        /// <summary>
        /// Forgets every companion's last time with its leader, so the next Leader pass for each
        /// raises Reunion.
        /// </summary>
        internal static void ResetSession()
        {
            Reunions.Clear();
        }

        /// <summary>
        /// Sets a flag for this pass only, because Collect clears Active on every pass that gets
        /// past the listener check.
        /// </summary>
        private static void On(Speaker e, Situation s)
        {
            e.Active[(int)s] = true;
        }

        /// <summary>
        /// While the leader stays seated, Calm caps the ready time of these three lines at 45
        /// seconds from now on every pass.
        /// </summary>
        private static readonly Situation[] SeatedChat =
            { Situation.Anecdote, Situation.Joke, Situation.Memory };

        /// <summary>
        /// Static scratch lists shared by all companions. Recall fills both through RecallRules,
        /// and Leader also hands Bosses to AddBoss.
        /// </summary>
        private static readonly List<string> Recalls = new List<string>();
        private static readonly List<string> Bosses = new List<string>();

        /// <summary>
        /// Returns false when nothing may be said this pass, and true once Active and ctx are
        /// filled. t is stored in the Speaker's time fields and compared with offsets such as 5, 15
        /// and 600, so every caller must pass the same clock.
        /// </summary>
        internal static bool Collect(Speaker e, float t, LineContext ctx, List<Speaker> all)
        {
            // The pending flags are copied and cleared before any early return, so a kill reported
            // while the companion is unheard or unowned is dropped, not carried to a later pass.
            bool kill = e.PendingKill;
            bool leaderKill = e.PendingLeaderKill;
            bool bossDefeated = e.PendingBossDefeated;
            e.PendingKill = e.PendingLeaderKill = e.PendingBossDefeated = false;
            ctx.Clear();

            Character body = e.Body;
            // Losing life or ownership also forgets the follow order and every timed fact, so a
            // new owner starts without stale FactUntil entries or a false order change.
            if (!e.Alive || !e.IsOwner)
            {
                e.OrderKnown = false;
                Array.Clear(e.FactUntil, 0, e.FactUntil.Length);
                return false;
            }

            Player me = Player.m_localPlayer;
            // A companion hostile to the local player is marked not started here, so once it is
            // friendly again its first full pass drops everything but Reunion.
            if (me != null && BaseAI.IsEnemy(me, body))
            {
                e.Started = false;
                return false;
            }

            // With no player within 35 units, Active keeps the previous pass's flags, because it
            // is only cleared below.
            if (!WorldProbe.HasListeners(body.transform.position, 35f))
            {
                return false;
            }

            for (int i = 0; i < e.Active.Length; i++)
            {
                e.Active[i] = false;
            }
            e.Greetable = null;
            // The owner may be at any distance, and counts as the leader only within FollowRange.
            e.LeaderId = ProfileRecognizer.LeaderOf(body);
            Player owner = WorldProbe.FindPlayer(e.LeaderId);
            bool near = owner != null &&
                        (owner.transform.position - body.transform.position).sqrMagnitude < FollowRange * FollowRange;

            ICompanionPartyService party;
            // An order change is announced only when the previous reading was for the same nonzero
            // leader. A first reading, or one taken after the leader changed, only records state.
            // The announced fact lasts 5 seconds and cancels the opposite one.
            if (MTFoundationPlugin.TryGetCompanionParty(out party))
            {
                bool following = party.IsFollowing(body);
                if (e.OrderKnown && e.OrderLeader == e.LeaderId && e.LeaderId != 0L && following != e.WasFollowing)
                {
                    e.FactUntil[(int)Situation.Follow] = e.FactUntil[(int)Situation.Wait] = 0f;
                    e.FactUntil[following ? (int)Situation.Follow : (int)Situation.Wait] = t + 5f;
                }
                e.WasFollowing = following;
                e.OrderLeader = e.LeaderId;
                e.OrderKnown = true;
            }

            Player leader = near ? owner : null;
            e.Leader = leader;
            // Combat means a target, an attack in progress, or any counted enemy within 20 units.
            Character target = e.Ai != null ? e.Ai.GetTargetCreature() : null;
            int enemies = WorldProbe.Enemies(body, 20f);
            bool inCombat = target != null || body.InAttack() || enemies > 0;
            ctx.InCombat = inCombat;
            bool boss = target != null && target.IsBoss();
            bool inside = body.InInterior();

            // Without a leader the default CompanionMemory is used, and Trust is 0 unless
            // memory.Valid.
            CompanionMemory memory = e.LeaderId == 0L ? default(CompanionMemory) : CompanionMemory.Of(e.View, e.LeaderId);
            ctx.Memory = memory;
            ctx.Trust = memory.Valid ? memory.Trust : 0;

            float health = body.GetHealthPercentage();
            // Help looks at the companion's own health under 0.3, and only during combat.
            if (inCombat && health < 0.3f)
            {
                On(e, Situation.Help);
            }

            // Combat must run on every pass, in a fight or not, because it tracks the WasInCombat
            // edge. ended is true only on the first calm pass after a fight.
            bool ended = Combat(e, t, target, inCombat, enemies, health, leader, kill);
            // With no leader near, the fight's end is judged as if the leader were at full health
            // (1f). With a leader, Leader calls EndOfFight using the real health.
            if (ended && leader == null)
            {
                EndOfFight(e, t, 1f);
            }

            if (leaderKill)
            {
                On(e, Situation.LeaderKill);
            }

            // Boss fires once per boss instance, because BossSeen keeps the last announced
            // instance id and retargeting the same boss stays quiet.
            if (boss && target.GetInstanceID() != e.BossSeen)
            {
                e.BossSeen = target.GetInstanceID();
                On(e, Situation.Boss);
                ctx.BossArg = target.m_name;
            }

            // Five or more counted enemies within 20 units.
            if (enemies >= 5)
            {
                On(e, Situation.Many);
            }

            // An Orsted speaker never reacts to Orsted presence.
            if (e.Profile != ProfileRecognizer.OrstedProfile && OrstedNear(body, all))
            {
                On(e, Situation.Orsted);
            }

            // OwnerReturns uses the owner at any distance, not only a near leader, so it can see
            // the owner leave and come back.
            if (!inCombat && e.LeaderId != 0L)
            {
                OwnerReturns(e, owner, t);
            }

            // Leader checks need the leader within FollowRange. Without one, a calm companion
            // looks at nearby players instead, and one in combat does neither.
            if (leader != null)
            {
                Leader(e, t, ctx, leader, me, inCombat, boss, enemies, ended, bossDefeated, inside);
            }
            else if (!inCombat)
            {
                Neutral(e, t);
                // A hurt player nearby cancels any greeting and greeting target found in the same
                // pass.
                if (e.Active[(int)Situation.StrangerHurt])
                {
                    e.Active[(int)Situation.Greeting] = false;
                    e.Greetable = null;
                }
            }

            // Sky runs only when neither the companion nor a near leader is indoors. The Was
            // fields are not updated while inside, so a night or weather change that happened
            // indoors is reported on coming out.
            if (!inside && (leader == null || !leader.InInterior()))
            {
                Sky(e);
            }

            // On the first full pass the edge checks above compare against Was fields that may be
            // stale, so everything but Reunion is discarded. Timed facts below still apply.
            if (!e.Started)
            {
                bool reunion = e.Active[(int)Situation.Reunion];
                for (int i = 0; i < e.Active.Length; i++)
                {
                    e.Active[i] = false;
                }
                e.Active[(int)Situation.Reunion] = reunion;
                e.Started = true;
            }

            // A fact stays true until its FactUntil time passes. Indexes from CalmOnlyFrom on are
            // held back during combat but are not cleared, so they return when the fight ends if
            // still in time.
            for (int i = 0; i < e.FactUntil.Length; i++)
            {
                if (e.FactUntil[i] > t && (i < CalmOnlyFrom || !inCombat))
                {
                    e.Active[i] = true;
                }
            }

            // Listener preference is the near leader, then a greetable player, then the owner at
            // any distance, which may be null.
            ctx.Listener = leader != null ? leader : e.Greetable != null ? e.Greetable : owner;
            return true;
        }

        /// <summary>
        /// Tracks one fight from its first pass to its first calm pass. On entry it resets the
        /// per-fight stats. During the fight it records the peak enemy count, the lowest own
        /// health, worthiness and leader close calls. It returns true on the pass where the fight
        /// ends.
        /// </summary>
        private static bool Combat(Speaker e, float t, Character target, bool inCombat, int enemies, float health, Player leader, bool kill)
        {
            if (inCombat && !e.WasInCombat)
            {
                e.CombatSince = t;
                e.MaxEnemies = 0;
                e.LowestHealth = 1f;
                e.CloseCall = false;
                e.AllyFell = false;
                bool worthy = WorldProbe.Worthy(target) || enemies >= 2;
                e.WorthyFight = worthy;
                // Example: a fight that ended at t=100 followed by a worthy one at t=110 stays
                // silent. The initial CombatEndedAt of -100 lets the first fight speak.
                if (t - e.CombatEndedAt > 15f && worthy)
                {
                    On(e, Situation.Combat);
                }
            }

            if (inCombat)
            {
                if (enemies > e.MaxEnemies)
                {
                    e.MaxEnemies = enemies;
                }
                if (health < e.LowestHealth)
                {
                    e.LowestHealth = health;
                }
                if (WorldProbe.Worthy(target))
                {
                    e.WorthyFight = true;
                }
                // A close call is a near, living leader dropping below 15% health at any point in
                // the fight.
                if (leader != null && !leader.IsDead() && leader.GetHealthPercentage() < 0.15f)
                {
                    e.CloseCall = true;
                }
                // Kill needs an enemy still counted, so a kill that leaves no enemies within 20
                // units gives no Kill.
                if (kill && enemies >= 1)
                {
                    On(e, Situation.Kill);
                }
            }

            bool ended = !inCombat && e.WasInCombat;
            if (ended)
            {
                e.CombatEndedAt = t;
            }
            e.WasInCombat = inCombat;
            return ended;
        }

        /// <summary>
        /// CombatEnd picks one situation index from the fight summary, or a negative value for
        /// none. t - CombatSince is the fight's length.
        /// </summary>
        private static void EndOfFight(Speaker e, float t, float leaderHealth)
        {
            int s = DialogueRules.CombatEnd(e.AllyFell, leaderHealth, e.LowestHealth, t - e.CombatSince, e.MaxEnemies);
            if (s >= 0)
            {
                e.Active[s] = true;
            }
        }

        /// <summary>
        /// A dead leader raises LeaderDied unless LeaderDeathSaid is set, and skips everything
        /// else, including the Reunions update.
        /// </summary>
        private static void Leader(Speaker e, float t, LineContext ctx, Player leader, Player me, bool inCombat, bool boss,
            int enemies, bool ended, bool bossDefeated, bool inside)
        {
            CompanionMemory memory = ctx.Memory;
            if (leader.IsDead())
            {
                if (!e.LeaderDeathSaid)
                {
                    On(e, Situation.LeaderDied);
                }
                return;
            }

            // The leader is alive again, so the death line may fire on the next death.
            e.LeaderDeathSaid = false;
            ZDO zdo = e.View.GetZDO();
            // The fallen flag lives on the companion's zdo, and it raises LeaderBack on every
            // leader pass while it stays set.
            e.Mourning = zdo.GetBool(CompanionMemory.HLeaderFallen, false);
            if (e.Mourning)
            {
                On(e, Situation.LeaderBack);
            }

            float health = leader.GetHealthPercentage();
            // Flee needs the leader under 25% with three or more enemies or a boss target.
            // LeaderHurt needs only under 35%, so Flee always comes with LeaderHurt.
            if (inCombat && health < 0.25f && (enemies >= 3 || boss))
            {
                On(e, Situation.Flee);
            }
            if (inCombat && health < 0.35f)
            {
                On(e, Situation.LeaderHurt);
            }

            // The memory's fight and close-call counts grow only when a fight ends with the leader
            // near.
            if (ended)
            {
                EndOfFight(e, t, health);
                if (memory.Valid && e.WorthyFight)
                {
                    memory.AddFight();
                }
                if (memory.Valid && e.CloseCall)
                {
                    memory.AddCloseCall();
                }
            }

            // bossDefeated was consumed at the top of Collect, so a boss kill with no leader near
            // is not retried.
            if (bossDefeated && e.BossDefeatedName != null)
            {
                On(e, Situation.BossDefeated);
                if (memory.Valid)
                {
                    memory.AddBoss(e.BossDefeatedName, Bosses);
                }
            }

            bool leaderInside = leader.InInterior();
            // Started stops the first pass from treating a leader who is already inside or in bed
            // as a new entry.
            if (e.Started && leaderInside && !e.WasInside)
            {
                On(e, Situation.Dungeon);
            }
            e.WasInside = leaderInside;

            bool inBed = leader.InBed();
            if (e.Started && inBed && !e.WasInBed)
            {
                On(e, Situation.Sleep);
            }
            e.WasInBed = inBed;

            if (!inCombat)
            {
                Calm(e, t, ctx, leader, me);
            }

            // Biome is tracked only outdoors, so indoors PreviousBiome and NewBiome keep their
            // values.
            if (!inside && !leaderInside)
            {
                ctx.BiomeShade = Biome(e, leader, t);
            }

            // Reunion fires when this zdo has no recorded time, or when it was last seen with its
            // leader more than 600 seconds ago. The time is refreshed on every pass with the
            // leader, so steady company never repeats it.
            ZDOID id = zdo.m_uid;
            float seen;
            if (!Reunions.TryGetValue(id, out seen) || t - seen > 600f)
            {
                On(e, Situation.Reunion);
            }
            Reunions[id] = t;
        }

        /// <summary>
        /// Out-of-combat checks on a near leader. Joke and Anecdote are switched on in every such
        /// pass.
        /// </summary>
        private static void Calm(Speaker e, float t, LineContext ctx, Player leader, Player me)
        {
            // Low stamina while swimming gives Swimming, not Tired.
            if (leader.GetStaminaPercentage() < 0.1f && !leader.IsSwimming())
            {
                On(e, Situation.Tired);
            }
            if (leader.IsEncumbered())
            {
                On(e, Situation.Encumbered);
            }
            if (leader.IsSwimming())
            {
                On(e, Situation.Swimming);
            }

            Ship(e, leader, t);

            bool resting = WorldProbe.Resting(leader);
            // On sitting down, Campfire becomes ready now and the chat lines at 12, 25 and 40
            // seconds. Soon only moves a ready time earlier, so any sooner time is kept.
            if (resting && !e.WasSitting)
            {
                Soon(e, Situation.Campfire, t);
                Soon(e, Situation.Anecdote, t + 12f);
                Soon(e, Situation.Memory, t + 25f);
                Soon(e, Situation.Joke, t + 40f);
            }
            else if (resting)
            {
                for (int i = 0; i < SeatedChat.Length; i++)
                {
                    Soon(e, SeatedChat[i], t + 45f);
                }
            }
            e.WasSitting = resting;

            if (resting)
            {
                On(e, Situation.Campfire);
            }
            On(e, Situation.Joke);
            On(e, Situation.Anecdote);

            if (leader == me && me.InPlaceMode())
            {
                On(e, Situation.Build);
            }

            // Gear is hashed at most once every 5 seconds. NewGear needs both the old and the new
            // hash to be nonzero, so putting on the first piece or taking off the last says
            // nothing.
            if (t >= e.GearCheckAt)
            {
                e.GearCheckAt = t + 5f;
                int gear = WorldProbe.Gear(leader);
                if (e.Started && e.GearHash != 0 && gear != 0 && gear != e.GearHash)
                {
                    On(e, Situation.NewGear);
                }
                e.GearHash = gear;
            }

            CompanionMemory memory = ctx.Memory;
            if (!memory.Valid)
            {
                return;
            }

            // Trust fires on every pass while the current trust exceeds TrustSaid.
            if (ctx.Trust > memory.TrustSaid)
            {
                On(e, Situation.Trust);
            }

            // A recall is chosen only once Memory is ready. Because ctx is cleared on each pass,
            // Memory fires only on passes where a recall was picked.
            if (t >= e.ReadyAt[(int)Situation.Memory])
            {
                Recall(memory, ctx);
            }

            if (ctx.RecallShade != null)
            {
                On(e, Situation.Memory);
            }
        }

        /// <summary>
        /// Keeps the earlier of the stored and the requested time, so a stored 30 with a requested
        /// 40 keeps 30.
        /// </summary>
        private static void Soon(Speaker e, Situation s, float at)
        {
            e.ReadyAt[(int)s] = Mathf.Min(e.ReadyAt[(int)s], at);
        }

        /*
         * Picks one thing this companion remembers sharing with its leader, and the
         * argument the line needs for it.
         */
        private static void Recall(CompanionMemory m, LineContext ctx)
        {
            // The boss names are read from the memory into Bosses, and RecallRules then builds the
            // candidate kinds from the four counts.
            RecallRules.ReadBosses(m.BossData, Bosses);
            RecallRules.Candidates(Bosses.Count, m.Days, m.Saves, m.CloseCalls, Recalls);
            if (Recalls.Count == 0)
            {
                return;
            }

            // The invariant culture keeps the counts free of locale formatting.
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            // Integer Random.Range excludes its upper bound, so any index from 0 to Count - 1 can
            // be picked.
            string pick = Recalls[UnityEngine.Random.Range(0, Recalls.Count)];
            ctx.RecallShade = pick;
            // Only jefe, dias and salvo carry an argument, and any other pick leaves RecallArg
            // unset.
            if (pick == "jefe")
            {
                ctx.RecallArg = Bosses[UnityEngine.Random.Range(0, Bosses.Count)];
            }
            else if (pick == "dias")
            {
                ctx.RecallArg = m.Days.ToString(inv);
            }
            else if (pick == "salvo")
            {
                ctx.RecallArg = m.Saves.ToString(inv);
            }
        }

        /// <summary>
        /// A biome change is reported only after the leader has stayed in the same new biome for 5
        /// seconds. Returning to the old biome first clears NewBiome. Example: a leader who enters
        /// a new biome at t=10 sets NewBiomeSince to 10, and from t=15 Biome fires and the name is
        /// returned.
        /// </summary>
        private static string Biome(Speaker e, Player leader, float t)
        {
            Heightmap.Biome current = leader.GetCurrentBiome();
            if (current == Heightmap.Biome.None)
            {
                return null;
            }

            // The first sighting, or the first pass, only records the biome.
            if (e.PreviousBiome == Heightmap.Biome.None || !e.Started)
            {
                e.PreviousBiome = current;
                return null;
            }

            if (current == e.PreviousBiome)
            {
                e.NewBiome = Heightmap.Biome.None;
                return null;
            }

            if (current != e.NewBiome)
            {
                e.NewBiome = current;
                e.NewBiomeSince = t;
                return null;
            }

            if (t - e.NewBiomeSince < 5f)
            {
                return null;
            }

            On(e, Situation.Biome);
            // While the Biome line is not ready, the change is absorbed into PreviousBiome. Once
            // it is ready, PreviousBiome is kept, so Biome fires again on later passes.
            if (t < e.ReadyAt[(int)Situation.Biome])
            {
                e.PreviousBiome = current;
            }
            // The name is the enum value in lower case, cached per value.
            return BiomeNames.Of(current);
        }

        private static void Ship(Speaker e, Player leader, float t)
        {
            bool on = leader.IsAttachedToShip() || leader.GetStandingOnShip() != null;
            if (on && !e.WasOnShip)
            {
                /* The ship line comes a few seconds in, not on frame one, so it reads
                   as a reaction to the boat rather than part of it. */
                e.SetSail = true;
                Soon(e, Situation.Ship, t + 3f);
            }

            // Ship stays on for every pass aboard. SetSail marks the boarding and clears on
            // leaving.
            if (!on)
            {
                e.SetSail = false;
            }
            e.WasOnShip = on;

            if (on)
            {
                On(e, Situation.Ship);
            }
        }

        /// <summary>
        /// Away starts when the owner is missing or farther than 25 units (625 squared). LeaderBack
        /// needs them back within 6 units (36) after more than 60 seconds away. Between 6 and 25
        /// units nothing changes.
        /// </summary>
        private static void OwnerReturns(Speaker e, Player owner, float t)
        {
            float d = owner != null ? (owner.transform.position - e.Body.transform.position).sqrMagnitude : float.MaxValue;
            if (d > 625f)
            {
                if (e.AwaySince < 0f)
                {
                    e.AwaySince = t;
                }
            }
            else if (d < 36f && e.AwaySince >= 0f)
            {
                if (t - e.AwaySince > 60f)
                {
                    On(e, Situation.LeaderBack);
                }
                e.AwaySince = -1f;
            }
        }

        /// <summary>
        /// Looks at living players within 8 units (64 squared). Any such player gives Ambient, one
        /// under 30% health gives StrangerHurt, and the first one within 5 units not greeted in the
        /// last 300 seconds becomes Greetable.
        /// </summary>
        private static void Neutral(Speaker e, float t)
        {
            Vector3 pos = e.Body.transform.position;
            List<Player> players = Player.GetAllPlayers();
            bool anyone = false;
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (p == null || p.IsDead())
                {
                    continue;
                }

                float d = (p.transform.position - pos).sqrMagnitude;
                if (d > 64f)
                {
                    continue;
                }
                anyone = true;

                if (p.GetHealthPercentage() < 0.3f)
                {
                    On(e, Situation.StrangerHurt);
                }

                float at;
                if (d < 25f && e.Greetable == null && (!e.Greeted.TryGetValue(p.GetPlayerID(), out at) || t - at > 300f))
                {
                    e.Greetable = p;
                    On(e, Situation.Greeting);
                }
            }

            if (anyone)
            {
                On(e, Situation.Ambient);
            }

            // Once it holds more than 32 players, Greeted is emptied all at once, so those players
            // may be greeted again before 300 seconds pass.
            if (e.Greeted.Count > 32)
            {
                e.Greeted.Clear();
            }
        }

        /// <summary>
        /// Night fires on the change to night, and only after Started. Weather fires on a change to
        /// wet (1) or freezing (2), giving Snow for 2 and Rain otherwise. A change to clear says
        /// nothing.
        /// </summary>
        private static void Sky(Speaker e)
        {
            bool night = WorldProbe.IsNight();
            if (e.Started && night && !e.WasNight)
            {
                On(e, Situation.Night);
            }
            e.WasNight = night;

            int w = WorldProbe.Weather();
            /* A new world is not a storm this companion has "just" seen. */
            if (e.Started && w != e.PreviousWeather && w != 0)
            {
                On(e, w == 2 ? Situation.Snow : Situation.Rain);
            }
            e.PreviousWeather = w;
        }

        /// <summary>
        /// Checks every Speaker in all, including the caller's own, which is why Collect skips
        /// Orsted speakers before calling.
        /// </summary>
        private static bool OrstedNear(Character c, List<Speaker> all)
        {
            for (int i = 0; i < all.Count; i++)
            {
                Speaker o = all[i];
                if (o.Profile == ProfileRecognizer.OrstedProfile && o.Alive &&
                    (o.Body.transform.position - c.transform.position).sqrMagnitude < OrstedFear * OrstedFear)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
