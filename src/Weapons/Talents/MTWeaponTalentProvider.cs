/*
 * Defines eight weapon talent trees and turns a player's saved picks into modifiers that scale
 * weapon costs, cooldowns, durations, charges, reach and hit damage. WeaponTalentProvider builds
 * the trees once and binds to one player at a time. It reads each tree's saved string from that
 * player's m_customData into a TalentChoiceState and a WeaponTalentModifiers, and writes the
 * string back after a learn or reset. WeaponTalents maps skills to tree indices and applies the
 * cached modifiers, giving identity modifiers to anyone but the local player. WeaponTalentUsage
 * projects an action's cost and timings, through discipline projectors or else the same modifiers.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Talents;
using PRIRONOR.Weapons.Kernel;
using UnityEngine;


namespace PRIRONOR.Weapons.Talents
{
    /// <summary>
    /// Shared through Instance. The four arrays are parallel, indexed by tree in Disciplines order,
    /// and _states and _modifiers hold data for whichever player is in _player.
    /// </summary>
    internal sealed class WeaponTalentProvider : ITalentProvider, ITalentTreeAvailability
    {
        internal event Action ChoiceChanged;
        private readonly TalentTreeDefinition[] _trees;
        private readonly string[] _keys;
        private readonly TalentChoiceState[] _states;
        private readonly WeaponTalentModifiers[] _modifiers;
        private Player _player;
        /// <summary>
        /// This order fixes every tree index; WeaponTalents.Index and Kinds both rely on it.
        /// </summary>
        private static readonly string[] Disciplines = { "swords", "axes", "clubs", "knives", "spears", "polearms", "fists", "bows" };
        private static readonly string[] Branches = { "focus", "efficient", "fluid", "reach", "reserve", "austere", "intense", "agile", "precise", "sober", "burst", "veteran", "offensive", "versatile" };
        /// <summary>
        /// Kinds[i] is the mastery kind for tree i + 1. The swords tree, index 0, has no entry here
        /// because GetRank reads sword style rank for it.
        /// </summary>
        private static readonly Weapons.Progression.WeaponMasteryKind[] Kinds = { Weapons.Progression.WeaponMasteryKind.Axes, Weapons.Progression.WeaponMasteryKind.Clubs, Weapons.Progression.WeaponMasteryKind.Knives, Weapons.Progression.WeaponMasteryKind.Spears, Weapons.Progression.WeaponMasteryKind.Polearms, Weapons.Progression.WeaponMasteryKind.Fists, Weapons.Progression.WeaponMasteryKind.Bows };
        /// <summary>
        /// Parallel to Branches, so Icons[i] is the icon for Branches[i].
        /// </summary>
        private static readonly string[] Icons = { "talent.damage", "talent.stamina", "talent.cooldown", "talent.duration", "talent.charge", "talent.stamina", "talent.potency", "talent.cooldown", "talent.precision", "talent.stamina", "talent.damage", "talent.cooldown", "talent.potency", "talent.duration" };
        internal static readonly WeaponTalentProvider Instance = new WeaponTalentProvider();
        private WeaponTalentProvider()
        {
            _trees = new TalentTreeDefinition[Disciplines.Length];
            _keys = new string[Disciplines.Length];
            _states = new TalentChoiceState[Disciplines.Length];
            _modifiers = new WeaponTalentModifiers[Disciplines.Length];
            for (int tree = 0; tree < Disciplines.Length; tree++)
            {
                string treeId = "weapon." + Disciplines[tree];
                List<TalentNodeDefinition> nodes = new List<TalentNodeDefinition>(Branches.Length + 2);
                for (int i = 0; i < Branches.Length; i++)
                {
                    // Only the focus (i 0) and burst (i 10) texts are discipline-specific, as in
                    // talent_swords_focus. The other twelve branches share keys such as
                    // talent_efficient across every tree.
                    string root = "talent_" + (i != 0 && i != 10 ? "" : Disciplines[tree] + "_") + Branches[i];
                    // i / 2 + 1 pairs branches into the values 1 to 7, and i % 2 splits each pair
                    // into 0 and 1. For example, i 5 (austere) gives 3 and 1; the extra nodes
                    // below put 2 in that place. Only the knives focus node swaps in the pressure
                    // icon.
                    nodes.Add(new TalentNodeDefinition(
                        treeId + "." + Branches[i], i / 2 + 1, i % 2, root + "_name", root + "_effect", root + "_detail",
                        tree == 3 && i == 0 ? "talent.pressure" : Icons[i]));
                }
                if (Disciplines[tree] == "axes")
                {
                    nodes.Add(new TalentNodeDefinition(treeId + ".bleed", 2, 2, "talent_axes_bleed_name", "talent_axes_bleed_effect", "talent_axes_bleed_detail", "effect_bleeding"));
                    nodes.Add(new TalentNodeDefinition(treeId + ".crit_heal", 3, 2, "talent_axes_crit_heal_name", "talent_axes_crit_heal_effect", "talent_axes_crit_heal_detail", "talent.healing"));
                    nodes.Add(new TalentNodeDefinition(treeId + ".double_strike", 4, 2, "talent_axes_double_strike_name", "talent_axes_double_strike_effect", "talent_axes_double_strike_detail", "talent.doublecast"));
                }
                if (Disciplines[tree] == "knives")
                    nodes.Add(new TalentNodeDefinition(treeId + ".crit_heal", 3, 2, "talent_knives_crit_heal_name", "talent_knives_crit_heal_effect", "talent_knives_crit_heal_detail", "talent.healing"));
                if (Disciplines[tree] == "spears")
                {
                    nodes.Add(new TalentNodeDefinition(treeId + ".echo", 3, 2, "talent_spears_echo_name", "talent_spears_echo_effect", "talent_spears_echo_detail", "talent.doublecast"));
                    nodes.Add(new TalentNodeDefinition(treeId + ".embers", 4, 2, "talent_spears_embers_name", "talent_spears_embers_effect", "talent_spears_embers_detail", "talent.damage"));
                }
                if (Disciplines[tree] == "clubs")
                    nodes.Add(new TalentNodeDefinition(treeId + ".earthwake", 3, 2, "talent_clubs_earthwake_name", "talent_clubs_earthwake_effect", "talent_clubs_earthwake_detail", "talent.area"));
                _trees[tree] = new TalentTreeDefinition(treeId, "talent_tree_" + Disciplines[tree], nodes);
                _keys[tree] = "PRIRONOR.Weapons.v2.Talents." + Disciplines[tree];
            }
        }
        public string ProviderId { get { return "weapon.talents"; } } public IReadOnlyList<TalentTreeDefinition> GetTrees() { return _trees; }
        public string GetText(string key) { return Localization.Tr.Get(key); }
        /// <summary>
        /// Returns the rank clamped to 0..7 minus the number of tiers 1 to 7 that hold a choice,
        /// never below zero. For example, rank 5 with two picks gives 3, and rank 9 counts as 7.
        /// </summary>
        internal int AvailablePoints(string treeId)
        {
            if (string.IsNullOrEmpty(treeId))
                return 0;
            int rank = Math.Max(0, Math.Min(7, GetRank(treeId)));
            int chosen = 0;
            for (int tier = 1; tier <= 7; tier++)
                if (!string.IsNullOrEmpty(GetChoice(treeId, tier)))
                    chosen++;
            return Math.Max(0, rank - chosen);
        }

        /// <summary>
        /// Binds the local player first so the readable check uses that player's saved state.
        /// </summary>
        public bool IsAvailable(string treeId)
        {
            Bind(Player.m_localPlayer);
            int tree = Index(treeId);
            return tree >= 0 && _states[tree].IsReadable;
        } private int Index(string tree) { for (int i = 0; i < _trees.Length; i++) if (_trees[i].Id == tree) return i; return -1; }
        /// <summary>
        /// Skips reloading only when the player is the same reference and the states are filled.
        /// Release clears the arrays, so the next call reloads. A null player, or a missing key,
        /// reads every tree from a null string, the same input TryReset uses.
        /// </summary>
        private void Bind(Player player)
        {
            if (ReferenceEquals(_player, player) && _states[0] != null)
                return;
            _player = player;
            for (int i = 0; i < _trees.Length; i++)
            {
                string saved = null;
                if (player != null)
                    player.m_customData.TryGetValue(_keys[i], out saved);
                _states[i] = TalentChoiceState.Read(saved, _trees[i]);
                _modifiers[i] = WeaponTalentModifiers.Read(_states[i]);
            }
        }
        /// <summary>
        /// Returns 0 for an unknown tree, when there is no local player, or when the plugin session
        /// belongs to someone else. Tree 0 reads the Sword style rank; trees 1 to 7 read mastery
        /// for Kinds[tree - 1].
        /// </summary>
        public int GetRank(string treeId)
        {
            int tree = Index(treeId); Player player = Player.m_localPlayer; if (tree < 0 || player == null) return 0;
            SwordPlayerSession session = MTSwordPlugin.Current?.Session;
            if (session == null || session.Player != player)
                return 0;
            if (tree == 0)
                return session.Progress.RankFor(Progression.SwordStyle.Sword);
            return session.WeaponMastery.Rank(Kinds[tree - 1]);
        }
        /// <summary>
        /// Null for an unknown tree or an unreadable state, which AvailablePoints counts as no
        /// pick.
        /// </summary>
        public string GetChoice(string treeId, int tier) { Bind(Player.m_localPlayer); int i = Index(treeId); return i >= 0 && _states[i].IsReadable ? _states[i].Choice(tier) : null; }
        /// <summary>
        /// Needs the bound player to be owner and alive, and the state to accept the node at the
        /// current rank. The save, the modifier rebuild and the event run in that order, so
        /// listeners already see the new modifiers.
        /// </summary>
        public bool TryLearn(string treeId, string nodeId)
        {
            Bind(Player.m_localPlayer);
            int tree = Index(treeId);
            if (tree < 0 || _player == null || !_player.IsOwner() || _player.IsDead() ||
                !_states[tree].TryLearn(TalentChoiceState.Find(_trees[tree], nodeId), GetRank(treeId)))
                return false;
            _player.m_customData[_keys[tree]] = _states[tree].Write();
            _modifiers[tree] = WeaponTalentModifiers.Read(_states[tree]);
            ChoiceChanged?.Invoke(); return true;
        }
        /// <summary>
        /// A reset is also refused during an attack or teleport, without the Rested status effect,
        /// or when the state is unreadable. The fresh state is written back at once, so the saved
        /// string matches.
        /// </summary>
        public bool TryReset(string treeId)
        {
            Bind(Player.m_localPlayer);
            int tree = Index(treeId);
            if (tree < 0 || _player == null || !_player.IsOwner() || _player.IsDead() || _player.InAttack() || _player.IsTeleporting() ||
                !_player.GetSEMan().HaveStatusEffect("Rested".GetStableHashCode()) || !_states[tree].IsReadable)
                return false;
            _states[tree] = TalentChoiceState.Read(null, _trees[tree]);
            _modifiers[tree] = WeaponTalentModifiers.Read(_states[tree]);
            _player.m_customData[_keys[tree]] = _states[tree].Write();
            ChoiceChanged?.Invoke(); return true;
        }
        internal WeaponTalentModifiers ForTree(Player player, string treeId) { return For(player, Index(treeId)); }
        /// <summary>
        /// Does nothing unless the given player is the bound one. Emptying _states makes the next
        /// Bind reload from custom data.
        /// </summary>
        internal void Release(Player player) { if (!ReferenceEquals(_player, player)) return; _player = null; Array.Clear(_states, 0, _states.Length); Array.Clear(_modifiers, 0, _modifiers.Length); }
        /// <summary>
        /// Returns Identity for a null or non-local player and for any index outside the trees,
        /// including -1 from an unmapped skill. Binding here makes a change of local player reload
        /// the saved state.
        /// </summary>
        internal WeaponTalentModifiers For(Player player, int index)
        {
            if (player == null || player != Player.m_localPlayer || index < 0 || index >= _modifiers.Length)
                return WeaponTalentModifiers.Identity;
            Bind(player);
            return _modifiers[index];
        }
    }
    internal static class WeaponTalents
    {
        /// <summary>Index of the spear tree, as Index(Spears) gives it.</summary>
        internal const int PodSpear = 4;
        /// <summary>
        /// A single burst window is shared across callers and belongs to the last player passed to
        /// Parry.
        /// </summary>
        private static Player _parryPlayer;
        private static WeaponTalentBurstState _burst;

        /// <summary>
        /// Matches Disciplines order, with Unarmed mapping to the fists tree; any other skill gives
        /// -1, which the provider turns into Identity.
        /// </summary>
        internal static int Index(Skills.SkillType skill)
        {
            switch (skill)
            {
                case Skills.SkillType.Swords: return 0;
                case Skills.SkillType.Axes: return 1;
                case Skills.SkillType.Clubs: return 2;
                case Skills.SkillType.Knives: return 3;
                case Skills.SkillType.Spears: return 4;
                case Skills.SkillType.Polearms: return 5;
                case Skills.SkillType.Unarmed: return 6;
                case Skills.SkillType.Bows: return 7;
                default: return -1;
            }
        }

        internal static WeaponTalentModifiers For(Player player)
        {
            // Uses the skill of the equipped weapon; a null player gets Identity from the
            // provider.
            return WeaponTalentProvider.Instance.For(player, Index(player?.GetCurrentWeapon()?.m_shared?.m_skillType ?? default));
        }

        internal static float Cost(Player player, float cost) { return cost * For(player).Cost; }
        /// <summary>
        /// Expresses stamina in unscaled cost units: 60 stamina with a Cost multiplier of 0.8 gives
        /// 75.
        /// </summary>
        internal static float Available(Player player) { return player == null ? 0f : player.GetStamina() / For(player).Cost; }
        internal static void Hit(Character target, HitData hit, bool echo = false) { Hit(hit?.GetAttacker() as Player, target, hit, echo); }
        internal static float Cooldown(Player player, float duration) { return duration * For(player).Cooldown; }
        internal static double Cooldown(Player player, double duration) { return duration * For(player).Cooldown; }
        internal static float Cooldown(Player player, Skills.SkillType skill, float duration)
        {
            return duration * WeaponTalentProvider.Instance.For(player, Index(skill)).Cooldown;
        }
        internal static double Cooldown(Player player, Skills.SkillType skill, double duration)
        {
            return duration * WeaponTalentProvider.Instance.For(player, Index(skill)).Cooldown;
        }
        internal static float Duration(Player player, float duration) { return duration * For(player).Duration; }
        /// <summary>
        /// Overwrites the remaining time of an active effect with the talent-scaled base; nothing
        /// happens if the effect is not active.
        /// </summary>
        internal static void StatusDuration(Player player, int hash, float baseSeconds)
        {
            StatusEffect effect = player != null ? player.GetSEMan()?.GetStatusEffect(hash) : null;
            if (effect != null) effect.m_ttl = Duration(player, baseSeconds);
        }
        internal static float Equipped(Player player, float duration) { return duration * For(player).Equipped; }
        internal static float Equipped(Player player, Skills.SkillType skill, float duration)
        {
            return duration * WeaponTalentProvider.Instance.For(player, Index(skill)).Equipped;
        }
        /// <summary>
        /// Counts of 1 or less are returned unchanged. Otherwise the modifier adds charges, so 3
        /// with a Charges bonus of 1 gives 4.
        /// </summary>
        internal static int Charges(Player player, int charges) { return charges <= 1 ? charges : charges + For(player).Charges; }
        internal static int Charges(Player player, Skills.SkillType skill, int charges)
        {
            return charges <= 1 ? charges : charges + WeaponTalentProvider.Instance.For(player, Index(skill)).Charges;
        }
        internal static void Parry(Player player)
        {
            // A parry by a different player first discards the old window, and only the local
            // player opens a new one, sized by its Burst modifier.
            if (_parryPlayer != player) { _parryPlayer = player; _burst = default; }
            if (player != null && player == Player.m_localPlayer)
                _burst.Open(Time.timeAsDouble, For(player).Burst);
        }
        internal static void Clear(Player player)
        {
            // Always clears the spear echo state, but resets the burst only if this player owns
            // it.
            Spears.SpearEchoPassive.Clear(player);
            if (_parryPlayer == player)
            {
                _parryPlayer = null;
                _burst = default;
            }
        }
        /// <summary>
        /// The tree comes from the hit's skill, or from the equipped weapon when that skill is
        /// unmapped. The bonus starts at Power, and every extra term is summed before one Modify
        /// call. For example, a sword hit with Power 1.05, Focus and an open burst passes 1.48.
        /// </summary>
        internal static void Hit(Player player, Character target, HitData hit, bool echo = false)
        {
            if (player == null || player != Player.m_localPlayer || target == null || hit == null)
                return;
            int index = Index(hit.m_skill);
            if (index < 0)
                index = Index(player.GetCurrentWeapon()?.m_shared?.m_skillType ?? default);
            WeaponTalentModifiers modifiers = WeaponTalentProvider.Instance.For(player, index);
            float bonus = modifiers.Power;
            // For axe Rending hits with a positive skill level, m_skillLevel is scaled by Power,
            // plus 0.12 with Focus.
            if (index == 1 && hit.m_statusEffectHash == Techniques.AirSlash.RendingEffect.Hash && hit.m_skillLevel > 0f)
                hit.m_skillLevel *= modifiers.Power + (modifiers.Focus ? 0.12f : 0f);
            if (modifiers.Focus)
            {
                if (index == 0 || index == 6) bonus += 0.08f;
                if (index == 2) hit.m_staggerMultiplier *= 1.12f;
                // The squared distance is compared with 400, so the bow bonus applies only beyond
                // 20 units.
                if (index == 7 && (target.transform.position - player.transform.position).sqrMagnitude > 20f * 20f)
                    bonus += 0.10f;
            }
            // The burst can be consumed only by a non-echo hit, with the Burst modifier, from the
            // player who opened it.
            if (_burst.TryConsume(Time.timeAsDouble, !echo && modifiers.Burst && _parryPlayer == player))
                bonus += 0.35f;
            hit.m_damage.Modify(bonus);
            // Every hit that reaches this point, echo or not, is passed on for spear echo
            // scheduling.
            Spears.SpearEchoPassive.Schedule(player, target, hit);
        }
        internal static float Reach(Player player, Skills.SkillType skill, float reach)
        {
            WeaponTalentModifiers modifiers = WeaponTalentProvider.Instance.For(player, Index(skill));
            // Focus lengthens spear and polearm reach by 10%; every other case returns the reach
            // unchanged.
            return reach * (modifiers.Focus && (skill == Skills.SkillType.Spears || skill == Skills.SkillType.Polearms) ? 1.1f : 1f);
        }
    }
    internal static class WeaponTalentTimingRules
    {
        internal static double AfterWindow(float activeSeconds, double recovery, float multiplier)
        {
            // For example, 5 active seconds plus 10 seconds of recovery at 0.8 gives 13.
            return activeSeconds + recovery * multiplier;
        }

        internal static double Recovery(double cooldown, float multiplier, float activeSeconds)
        {
            // The cooldown is scaled but, with any active time, kept at least one second past it:
            // cooldown 10, multiplier 0.5 and 8 active seconds give 9.
            return Math.Max(cooldown * multiplier, activeSeconds > 0f ? activeSeconds + 1d : 0d);
        }
    }
    internal static class WeaponTalentUsage
    {
        /// <summary>
        /// The discipline projectors run in this order, and the first that succeeds wins. After
        /// them, a null usage and bow_fletching pass through unchanged. Otherwise, cost and
        /// cooldown are scaled by the modifiers of the tree named by LoadoutId.
        /// </summary>
        internal static Foundation.Public.Actions.ActionUsage Project(Foundation.Public.Actions.ActionDescriptor descriptor, Foundation.Public.Actions.ActionUsage usage, SwordPlayerSession session)
        {
            string id = descriptor.ActionId;
            Foundation.Public.Actions.ActionUsage power;
            if (Knives.KnifePowerUsage.TryProject(id, session, out power)) return power;
            if (Bow.BowPowerUsage.TryProject(id, usage, session, out power)) return power;
            if (Axes.AxePowerUsage.TryProject(id, usage, session, out power)) return power;
            if (Spears.SpearPowerUsage.TryProject(id, usage, session, out power)) return power;
            if (Polearms.AtgeirPowerUsage.TryProject(id, usage, session, out power)) return power;
            if (Clubs.ClubPowerUsage.TryProject(id, usage, session, out power)) return power;
            if (Fists.FistPowerUsage.TryProject(id, usage, session, out power)) return power;
            if (Utilities.UtilityPowerUsage.TryProject(id, usage, session, out power)) return power;
            if (Techniques.SwordPowerUsage.TryProject(id, usage, session, out power)) return power;
            if (usage == null || id == "bow_fletching") return usage;
            WeaponTalentModifiers modifiers = WeaponTalentProvider.Instance.ForTree(session?.Player, descriptor.LoadoutId);
            float cost = usage.ResourceCost * modifiers.Cost;
            float recovery = usage.CooldownSeconds * modifiers.Cooldown;
            float activeSeconds = usage.DurationSeconds;
            float preparation = usage.PreparationSeconds;
            int attacks = usage.Attacks;
            var art = Weapons.MasteryArts.MasteryArtCatalog.Find(id);
            // Only the first of these three duration rules that matches applies. A
            // recovery-covers-effect bow power recomputes recovery instead of scaling duration.
            if (Bow.BowPowerUsage.RecoveryCoversEffect(id))
                recovery = (float)WeaponTalentTimingRules.Recovery(usage.CooldownSeconds, modifiers.Cooldown, activeSeconds);
            else if (Bow.BowPowerUsage.DurationFollowsTalents(id))
                activeSeconds *= modifiers.Duration;
            else if (art != null) activeSeconds = Weapons.WeaponArts.WeaponArtUseRules.ProjectedDuration(art.UsageDuration, activeSeconds, modifiers.Duration);
            // This check runs after the chain above, so a tactical art that also matched there is
            // scaled a second time.
            var tactical = Weapons.Tactical.TacticalArtCatalog.Find(id);
            if (tactical != null && tactical.Effect != typeof(Weapons.Tactical.FeatherFeintEffect))
                activeSeconds *= modifiers.Duration;
            // Cast time, preparation, attack count, blocks and tick interval are copied from the
            // input unchanged.
            return new Foundation.Public.Actions.ActionUsage(usage.CastKind, usage.ResourceIconId, cost, recovery, usage.CastSeconds,
                activeSeconds, preparation, attacks, usage.Blocks, usage.TickIntervalSeconds);
        }
    }
}
