using PRIRONOR.Dialogue.Rules;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Dialogue.Runtime
{
    /*
     * Everything one companion remembers between two lines.
     */
    internal sealed class Speaker
    {
        internal Character Body;
        internal ZNetView View;
        internal MonsterAI Ai;
        /* Cached at bind, so a gesture needs no component lookup. */
        internal ZSyncAnimation Animation;
        internal Animator Animator;
        internal float EmoteReadyAt;
        internal string Profile;
        internal float EvaluateAt;
        internal float CombatSince;
        /// <summary>
        /// Both arrays are indexed by (int)Situation and sized by DialogueRules.Total.
        /// </summary>
        internal readonly bool[] Active = new bool[DialogueRules.Total];
        internal readonly float[] ReadyAt = new float[DialogueRules.Total];
        internal bool Started;
        internal bool WasInCombat;
        internal bool WasNight;
        /// <summary>
        /// This starts at -100 so the first line is not held back by a recent-line gap.
        /// </summary>
        internal float LastSaid = -100f;
        internal bool LeaderDeathSaid;
        internal bool Mourning;
        internal bool AllyFell;
        internal float CombatEndedAt = -100f;
        /// <summary>
        /// A negative value means the owner is not currently counted as away.
        /// </summary>
        internal float AwaySince = -1f;
        internal int PreviousWeather;
        internal int MaxEnemies;
        internal float LowestHealth = 1f;
        /// <summary>
        /// None means no baseline yet; NewBiome None means no candidate is pending.
        /// </summary>
        internal Heightmap.Biome PreviousBiome = Heightmap.Biome.None;
        internal Heightmap.Biome NewBiome = Heightmap.Biome.None;
        internal float NewBiomeSince;
        internal int BossSeen;
        internal bool WasInside;
        internal bool WasInBed;
        internal bool WasSitting;
        internal bool CloseCall;
        internal bool WorthyFight;
        internal bool WasOnShip;
        internal bool SetSail;
        /// <summary>
        /// 0 means no baseline or no armour, and never triggers a gear line.
        /// </summary>
        internal int GearHash;
        internal float GearCheckAt;
        internal readonly Dictionary<long, float> Greeted = new Dictionary<long, float>();
        internal Player Greetable;
        /* Per situation, the time until which the fact counts as true. */
        internal readonly float[] FactUntil = new float[DialogueRules.Total];
        /*
         * The follow or stay order last seen from the companion party service.
         * See FactCollector.Collect.
         */
        internal bool OrderKnown;
        internal bool WasFollowing;
        internal long OrderLeader;
        /* Set by the kill patch; collected on the next evaluation. */
        internal bool PendingKill;
        internal bool PendingLeaderKill;
        internal bool PendingBossDefeated;
        internal string BossDefeatedName;
        internal string CastName;
        internal long LeaderId;
        /// <summary>
        /// Set only while the leader is within follow range; otherwise it is null.
        /// </summary>
        internal Player Leader;

        internal bool IsOwner => View != null && View.IsValid() && View.IsOwner();
        internal bool Alive => Body != null && !Body.IsDead();
    }
}
