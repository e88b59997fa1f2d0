/*
 * Wraps a companion's ZDO as its history with one leader: days together, fights, saves, close
 * calls, bosses seen, and the last trust level voiced. Of is the only way to get an instance. It
 * returns the invalid default value when there is no ZDO, no leader, or a different stored leader
 * that this peer cannot reset. Every member except Valid reads the ZDO directly, so it needs a
 * valid instance.
 */
using System;
using PRIRONOR.Dialogue.Rules;
using UnityEngine;

namespace PRIRONOR.Dialogue.Runtime
{
    // 役目: 仲間と今の leader との関係の記憶を ZDO に持つ (日数、戦い、救い、ボス、親密度)。
    internal readonly struct CompanionMemory
    {
        /// <summary>
        /// Keys are hashed once. Changing any of these strings orphans values already saved in
        /// existing worlds.
        /// </summary>
        private static readonly int HLeader = "mt_dlg_lider".GetStableHashCode();
        private static readonly int HSince = "mt_dlg_desde".GetStableHashCode();
        private static readonly int HBosses = "mt_dlg_jefes".GetStableHashCode();
        private static readonly int HSaves = "mt_dlg_salvo".GetStableHashCode();
        private static readonly int HClose = "mt_dlg_casi".GetStableHashCode();
        private static readonly int HFights = "mt_dlg_combates".GetStableHashCode();
        private static readonly int HTrust = "mt_dlg_conf".GetStableHashCode();
        /// <summary>
        /// Internal so DeathFacts can set the leader-fallen flag directly on the ZDO.
        /// </summary>
        internal static readonly int HLeaderFallen = "mt_dialogo_lider_caido".GetStableHashCode();

        private readonly ZDO _zdo;
        private CompanionMemory(ZDO zdo) { _zdo = zdo; }

        internal bool Valid { get { return _zdo != null; } }

        // leader が変わると、オーナーが記憶を初めからにする。
        internal static CompanionMemory Of(ZNetView view, long leader)
        {
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null || leader == 0L) return default(CompanionMemory);
            // Only the owner writes the reset. A non-owner with a stale leader skips it and gets
            // an invalid memory from the check below.
            if (zdo.GetLong(HLeader, 0L) != leader && view.IsOwner())
            {
                zdo.Set(HLeader, leader); zdo.Set(HSince, Today(), false); zdo.Set(HBosses, "");
                zdo.Set(HSaves, 0, false); zdo.Set(HClose, 0, false); zdo.Set(HFights, 0, false);
                zdo.Set(HTrust, 0, false);
            }
            // Checks again after the possible reset: an owner always gets a valid memory, a
            // non-owner only when the stored leader already matches.
            return zdo.GetLong(HLeader, 0L) == leader ? new CompanionMemory(zdo) : default(CompanionMemory);
        }

        private static int Today()
        {
            return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
        }

        /// <summary>
        /// A missing start day defaults to today, giving 0. The result is clamped at 0; with the
        /// start at day 12 and today at 15 it returns 3.
        /// </summary>
        internal int Days { get { return Math.Max(0, Today() - _zdo.GetInt(HSince, Today())); } }
        internal int Saves { get { return _zdo.GetInt(HSaves, 0); } }
        internal int CloseCalls { get { return _zdo.GetInt(HClose, 0); } }
        internal int Fights { get { return _zdo.GetInt(HFights, 0); } }
        internal int TrustSaid { get { return _zdo.GetInt(HTrust, 0); } }
        internal string BossData { get { return _zdo.GetString(HBosses, ""); } }
        internal int BossCount
        {
            get
            {
                string data = BossData;
                if (data.Length == 0) return 0;
                // Counts comma-separated names: "a,b" gives 2 and an empty string gives 0.
                int count = 1;
                for (int i = 0; i < data.Length; i++) if (data[i] == ',') count++;
                return count;
            }
        }
        internal int Trust
        {
            get { return DialogueRules.Trust(Days, Fights, BossCount, Saves); }
        }

        /// <summary>
        /// Each increment reads the current value and writes it back plus one, with no owner check
        /// here.
        /// </summary>
        internal void AddSave() { _zdo.Set(HSaves, Saves + 1, false); }
        internal void AddCloseCall() { _zdo.Set(HClose, CloseCalls + 1, false); }
        internal void AddFight() { _zdo.Set(HFights, Fights + 1, false); }
        internal void TrustTold(int level) { _zdo.Set(HTrust, level, false); }
        internal void AddBoss(string name, System.Collections.Generic.List<string> buffer)
        {
            RecallRules.ReadBosses(BossData, buffer);
            // buffer is scratch space refilled from BossData. The ZDO string is rewritten only
            // when RecallRules.AddBoss reports a change.
            if (RecallRules.AddBoss(buffer, name)) _zdo.Set(HBosses, string.Join(",", buffer.ToArray()));
        }
    }
}
