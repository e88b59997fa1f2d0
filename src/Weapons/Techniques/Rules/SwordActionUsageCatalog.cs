/*
 * Resolves the ActionUsage (cast kind, cost, cooldown, duration, window and charge count) reported
 * for an action id. The static constructor fills a table of fixed entries, then derives per-rank
 * arrays for bow ids and util_breath from it. For walks a fixed sequence of id families. It
 * prefers live values from the player session when one is given, and otherwise uses rule values at
 * a default rank. Branch order matters, because an earlier family shadows every later one,
 * including the plain table lookup.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Weapons.Axes;
using PRIRONOR.Weapons.Bow;
using PRIRONOR.Weapons.Clubs;
using PRIRONOR.Weapons.Clubs.Thunder;
using PRIRONOR.Weapons.Fists;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.MasteryArts;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Spears;
using PRIRONOR.Weapons.Techniques.Definitions;
using PRIRONOR.Weapons.Techniques.Runtime;
using PRIRONOR.Weapons.Utilities;
using PRIRONOR.Weapons.WeaponArts;

namespace PRIRONOR.Weapons.Techniques.Rules {
    /// <summary>Single source for action costs, cooldowns and cast shapes.</summary>
    internal static class SwordActionUsageCatalog {
        /// <summary>
        /// Filled once in the static constructor; Add throws on a duplicate key, so each id can
        /// appear only once.
        /// </summary>
        private static readonly Dictionary<string,ActionUsage> Entries=
            new Dictionary<string,ActionUsage>(StringComparer.Ordinal);
        /// <summary>
        /// One array per bow_ id, indexed by bow mastery rank from 0 to 10.
        /// </summary>
        private static readonly Dictionary<string,ActionUsage[]> BowEntries;
        /// <summary>
        /// Indexed by Water style rank from 0 to 7.
        /// </summary>
        private static readonly ActionUsage[] BreathEntries;

        /// <summary>
        /// Positional arguments run kind, resource, cost, cooldown, cast, duration, preparation and
        /// attacks, so this sets preparation 0 and one attack.
        /// </summary>
        private static ActionUsage Prepared(float cost,double cooldown,float duration=0f) {
            return new ActionUsage(ActionCastKind.PreparedAttack,"stamina",cost,
                (float)cooldown,0f,duration,0f,1);
        }

        private static ActionUsage Instant(float cost,double cooldown,float duration=0f) {
            return new ActionUsage(ActionCastKind.Instant,"stamina",cost,
                (float)cooldown,durationSeconds:duration);
        }

        private static ActionUsage Utility(UtilityAbility ability,float duration=0f) {
            return Instant(ability.Stamina,ability.Cooldown,duration);
        }

        /// <summary>
        /// Reads util_breath from Entries, so it must run after that entry is added.
        /// </summary>
        private static ActionUsage[] BuildBreathEntries() {
            // Duration is rank-dependent. Keep the base entry as the
            // static descriptor, but bind each equipment rank to its
            // actual runtime duration for the readout.
            ActionUsage[] result=new ActionUsage[8];
            ActionUsage b=Entries["util_breath"];
            for(int i=0;i<result.Length;i++)
                result[i]=new ActionUsage(b.CastKind,b.ResourceIconId,b.ResourceCost,
                    b.CooldownSeconds,b.CastSeconds,
                    CombatBreathRules.Duration(i),b.PreparationSeconds,
                    b.Attacks,b.Blocks);
            return result;
        }

        /// <summary>
        /// Scans Entries for bow_ keys, so it must run after every bow entry is added. Each rank
        /// gets a cooldown from BowMasteryRules.Cooldown, with 11.0 passed only for bow_retreat and
        /// 0.0 for the others. bow_bind also takes a per-rank duration.
        /// </summary>
        private static Dictionary<string,ActionUsage[]> BuildBowEntries() {
            Dictionary<string,ActionUsage[]> result=
                new Dictionary<string,ActionUsage[]>(StringComparer.Ordinal);
            foreach(KeyValuePair<string,ActionUsage> pair in Entries)
                if(pair.Key.StartsWith("bow_",StringComparison.Ordinal)) {
                    ActionUsage[] values=new ActionUsage[11];
                    for(int i=0;i<values.Length;i++) {
                        ActionUsage source=pair.Value;
                        double max=pair.Key=="bow_retreat" ? 11.0 : 0.0;
                        float duration=pair.Key=="bow_bind"
                            ? BowBindRules.Duration(i) : source.DurationSeconds;
                        values[i]=new ActionUsage(source.CastKind,
                            source.ResourceIconId,source.ResourceCost,
                            (float)BowMasteryRules.Cooldown(source.CooldownSeconds,i,max),
                            source.CastSeconds,duration,source.PreparationSeconds,
                            source.Attacks,source.Blocks);
                    }
                    result.Add(pair.Key,values);
                }
            return result;
        }

        /// <summary>
        /// The derived bow and breath arrays are built last. An entry added after them would miss
        /// its per-rank variants.
        /// </summary>
        static SwordActionUsageCatalog() {
            Entries.Add("util_king_assault",Prepared(20f,12.0,0.25f));
            // Paid in mana rather than stamina: cost 20, cooldown 30, duration 20, no attacks.
            Entries.Add("util_breath",new ActionUsage(ActionCastKind.Instant,"mana",
                20f,30f,0f,20f,0f,0));
            Entries.Add("util_guard_break",Utility(new GuardBreak(),8f));
            Entries.Add("util_berserk",Utility(new Berserker(),30f));
            Entries.Add("util_smoke",Utility(new SmokeBomb(),20f));
            Entries.Add("util_last_breath",Utility(new LastBreath(),30f));
            Entries.Add("bow_retreat",Instant(20f,12.0,10.0f));
            // Channeled with no resource and a 3-second cast.
            Entries.Add("bow_fletching",new ActionUsage(ActionCastKind.Channeled,
                null,0f,0f,3f));
            Entries.Add("master_repair",new ActionUsage(ActionCastKind.Channeled,
                null,0f,0f,3f));
            Entries.Add("bow_focus",Instant(30f,40.0,20f));
            Entries.Add("bow_eagle",Instant(40f,120.0,60f));
            Entries.Add("bow_piercing",Prepared(15f,6.0,0f));
            Entries.Add("bow_god",Prepared(40f,16.0,0f));
            Entries.Add("bow_bind",Prepared(22f,18.0,2.5f));
            Entries.Add("bow_rain",Prepared(25f,16.0,4f));
            Entries.Add("axe_cleave",Prepared(20f,8.0,0f));
            Entries.Add("axe_whirl",Prepared(28f,0.0,0f));
            Entries.Add("axe_thirst",Instant(15f,0.0,0f));
            Entries.Add("axe_boomerang",Prepared(26f,0.0,0f));
            Entries.Add("club_reinforce",Prepared(30f,0.0,0f));
            Entries.Add("club_quake",Prepared(24f,0.0,0f));
            Entries.Add("club_spin",Prepared(30f,0.0,0f));
            Entries.Add("club_stand",Instant(18f,24.0,5f));
            Entries.Add("club_crush",Prepared(32f,0.0,0f));
            Entries.Add("spear_lunge",Prepared(20f,0.0,0.25f));
            Entries.Add("spear_vault",Instant(22f,0.0,0f));
            Entries.Add("spear_guard",Instant(20f,0.0,3f));
            Entries.Add("spear_dragon",Prepared(30f,0.0,0f));
            Entries.Add("knife_dance",Prepared(18f,30.0,20f));
            Entries.Add("knife_fan",Prepared(22f,12.0,0f));
            Entries.Add("knife_veil",Instant(20f,25.0,20f));
            Entries.Add("knife_parry",Instant(12f,10.0,1.2f));
            Entries.Add("atgeir_sweep",Prepared(22f,0.0,0f));
            Entries.Add("atgeir_gale",Prepared(26f,0.0,0f));
            Entries.Add("atgeir_mill",Prepared(24f,0.0,2.4f));
            Entries.Add("atgeir_reap",Prepared(32f,0.0,0f));
            BowEntries=BuildBowEntries();
            BreathEntries=BuildBreathEntries();
        }

        /// <summary>
        /// Uses the active plugin session when one exists, or null so that every branch falls back
        /// to default-rank values.
        /// </summary>
        internal static ActionUsage For(string id,ActionUsage fallback) {
            return For(id,fallback,
                MTSwordPlugin.Current == null ? null : MTSwordPlugin.Current.Session);
        }

        internal static ActionUsage For(string id,ActionUsage fallback,
            SwordPlayerSession current) {
            // Spear projection ids have a fixed cooldown of 18 and no cost. The live window and
            // maximum are used only when this id is the one prepared. Otherwise rank rules apply:
            // unprepared at rank 3, the window is 14+6 = 20.
            if(SpearProjectionRules.Kind(id)>=0) {
                SpearProjectionRuntime spear=current==null ? null : current.SpearProjection;
                int rank=current==null ? 0 : current.WeaponMastery.Rank(WeaponMasteryKind.Spears);
                bool spearPrepared=spear!=null && spear.PreparedId==id;
                return new ActionUsage(ActionCastKind.PreparedAttack,null,0f,
                    18f,0f,0f,
                    spearPrepared ? spear.Window : ChargedArtRules.PhysicalWindow(rank),
                    spearPrepared ? spear.Maximum : SpearProjectionRules.Charges(
                        SpearProjectionRules.Kind(id),rank));
            }
            // club_bell's catalogue entry is looked up for both ids, but only the bell reads it.
            // Without a session, the stand allows 1 strike with no window, and the bell uses
            // BellCharges and PhysicalWindow for its rank.
            if(id=="club_stand" || id=="club_bell") {
                int rank=current==null ? 0 : current.WeaponMastery.Rank(
                    WeaponMasteryKind.Clubs);
                bool stand=id=="club_stand";
                int allowedStrikes=current==null ? (stand ? 1 :
                    ClubGravityRules.BellCharges(rank)) : current.PreparedWeaponAttacks.
                    Maximum(id);
                float strikeWindow=current == null ? (stand ? 0f : ChargedArtRules.PhysicalWindow(rank)) :
                    current.PreparedWeaponAttacks.Window(id);
                WeaponArtDefinition definition=MasteryArtCatalog.Find("club_bell");
                return new ActionUsage(ActionCastKind.PreparedAttack,"stamina",
                    stand ? 18f : definition.Stamina,stand ? 24f : definition.Cooldown,0f,
                    stand ? 5f : 0f,
                    strikeWindow,allowedStrikes);
            }
            if(ClubThunderRules.Prepared(id)) {
                WeaponArtDefinition definition=MasteryArtCatalog.Find(id);
                int rank=current==null ? 0 :
                    current.WeaponMastery.Rank(WeaponMasteryKind.Clubs);
                return new ActionUsage(ActionCastKind.PreparedAttack,"stamina",
                    definition.Stamina,definition.Cooldown,0f,definition.Duration,
                    current==null ? ChargedArtRules.PhysicalWindow(rank) :
                        current.PreparedWeaponAttacks.Window(id),
                    current==null ? ChargedArtRules.PhysicalCharges(rank) :
                        current.PreparedWeaponAttacks.Maximum(id));
            }
            // Cost comes from the echo strike cost when the id has an echo definition, else from
            // the table, the fallback, or None. Cooldown is reported as 0. Without a session,
            // charges and window use rank 0, giving 3 and 14.
            if(ChargedArtRules.Physical(id)) {
                ActionUsage baseline=Entries.TryGetValue(id,out ActionUsage value)
                    ? value : fallback ?? ActionUsage.None;
                WeaponArtDefinition artDefinition=EchoArtCatalog.Find(id);
                float displayedStamina=artDefinition==null ? baseline.ResourceCost
                    : EchoArtCatalog.StrikeCost(artDefinition);
                int rank=current==null ? 0 : 0;
                int allowedStrikes=current==null ? ChargedArtRules.PhysicalCharges(rank) :
                    current.PreparedWeaponAttacks.Maximum(id);
                return new ActionUsage(ActionCastKind.PreparedAttack,"stamina",displayedStamina,0f,0f,0f,
                    current == null ? ChargedArtRules.PhysicalWindow(rank) :
                    current.PreparedWeaponAttacks.Window(id),allowedStrikes);
            }
            // The live cleave runtime supplies the hit maximum; without it, the rank 0 hit count
            // is used. The window is always 0.
            if(id=="axe_cleave") {
                AxeCleaveRuntime axe=current==null ? null : current.AxeCleave;
                return new ActionUsage(ActionCastKind.PreparedAttack,"stamina",20f,8f,0f,0f,
                    0f,
                    axe!=null ? axe.Maximum : AxeCleaveRules.HitCount(0));
            }
            // Reached only by echo arts not caught as physical charged ids. Duration is (echoes -
            // 1) * 0.16, so 3 echoes give 0.32 and 1 echo gives 0.
            WeaponArtDefinition echo=EchoArtCatalog.Find(id);
            if(echo!=null) return Prepared(echo.Stamina,echo.Cooldown,
                (EchoesPerAttack(id,current) - 1) * 0.16f);
            WeaponArtDefinition mastery=MasteryArtCatalog.Find(id);
            if(mastery!=null) return mastery.Instant ? Instant(mastery.Stamina,
                mastery.Cooldown,mastery.Duration) : Prepared(mastery.Stamina,
                mastery.Cooldown,mastery.Duration);
            // Water rank defaults to 1 without a session and is clamped into the eight built
            // entries.
            if(id=="util_breath") {
                int rank=current==null ? 1 : current.Progress.RankFor(
                    SwordStyle.Water);
                return BreathEntries[Math.Max(0,Math.Min(
                    BreathEntries.Length-1,rank))];
            }
            // Bow rank defaults to 0 without a session and is clamped before indexing the per-rank
            // array.
            if(BowEntries.TryGetValue(id,out ActionUsage[] bow)) return bow[
                BowMasteryRules.Clamp(current==null ? 0 :
                    current.WeaponMastery.Rank(WeaponMasteryKind.Bows))];
            // Charges scale with overall progress rank, which defaults to 2 without a session.
            if(id=="util_smoke") {
                SmokeBomb smoke=new SmokeBomb();
                return new ActionUsage(ActionCastKind.Instant,"stamina",
                    smoke.Stamina,(float)smoke.Cooldown,0f,20f,0f,
                    0,
                    SmokeBomb.Charges(current==null ? 2 : current.Progress.Rank));
            }
            FistDefinition fist;
            if(FistRules.TryGet(id,out fist)) {
                int rank=current==null ? 0 : current.Fists.Rank;
                bool prepared=fist.Cast==FistCast.Prepared;
                // A prepared fist uses live window and maximum only while that id is actually
                // prepared; otherwise rank rules supply both. Instant fists report neither.
                bool ready=prepared && current!=null && current.Fists.IsPrepared(id);
                return new ActionUsage(prepared ? ActionCastKind.PreparedAttack
                        : ActionCastKind.Instant,"stamina",fist.Cost,
                    FistRules.Cooldown(fist,rank),0f,
                    fist.Id=="fist_flurry" ? FistRules.FlurryDuration(rank) : 0f,
                    prepared ? (ready?current.Fists.WindowOf(id):
                        FistRules.EquippedSeconds(rank)):0f,
                    prepared ? (ready?current.Fists.MaximumOf(id):
                        FistRules.AttackCharges(id,rank)):0);
            }
            ActionUsage rare;
            // Remaining fixed entries, such as util_king_assault or knife_dance, come straight
            // from the table.
            if(Entries.TryGetValue(id,out rare)) return rare;
            SwordTechniqueDefinition technique;
            // Ids unknown to every family return the caller's fallback unchanged, which may be
            // null.
            if(!SwordTechniqueCatalog.TryGet(id,out technique)) return fallback;
            if(FlowGuard.Is(id)) {
                SwordPlayerSession flowSession=current;
                // flow itself is a 30-second posture. Other flow guards report their maximum
                // charges, from the session's Flow when available or FlowGuard.MaxCharges(0)
                // otherwise.
                if(id=="flow")
                    return new ActionUsage(ActionCastKind.Posture,"stamina",technique.StaminaCost,technique.CooldownSeconds,durationSeconds:30f);
                int maximum=flowSession!=null && flowSession.Flow!=null?flowSession.Flow.MaxChargesFor(id):FlowGuard.MaxCharges(0);
                return new ActionUsage(ActionCastKind.Posture,"stamina",technique.StaminaCost,technique.CooldownSeconds,0,0,0,0,maximum);
            }
            // Charges come from progress rank, which defaults to 2 without a session.
            if(id=="true_strike") return new ActionUsage(ActionCastKind.Posture,"stamina",technique.StaminaCost,technique.CooldownSeconds,0f,technique.DurationSeconds,0f,MartialPostureRules.TrueStrikeCharges(current==null?2:current.Progress.Rank));
            if(technique.IsPosture) return new ActionUsage(ActionCastKind.Posture,"stamina",technique.StaminaCost,technique.CooldownSeconds,durationSeconds:technique.DurationSeconds);
            SwordTechniqueManager techniques=current==null?null:current.Techniques;
            // Without a technique manager, frozen_tide gets 1 charge, north_wrath 5 and every
            // other technique 3.
            int maxCharges=techniques!=null?techniques.MaxCharges(id):(id=="frozen_tide"?1:id=="north_wrath"?5:3);
            // A preparation window is reported only when more than one charge is allowed and the
            // id is not air_slash; otherwise it is 0.
            return new ActionUsage(ActionCastKind.PreparedAttack,"stamina",technique.StaminaCost,technique.CooldownSeconds,0f,technique.DurationSeconds,maxCharges>1&&id!="air_slash"?(techniques!=null?techniques.EquipWindow(id):SwordTechniqueManager.EquipSeconds(id)):0f,maxCharges);
        }

        internal static int EchoesPerAttack(string id,
            SwordPlayerSession current) {
            WeaponArtDefinition definition=EchoArtCatalog.Find(id);
            // Non-echo ids give 0, and the art rank defaults to 0 without a session.
            return definition==null ? 0 : AttackEchoRules.Count(id,
                current==null ? 0 : current.WeaponArts.RankFor(definition));
        }
    }
}
