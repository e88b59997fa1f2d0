/*
 * Serves the magic talent trees to the shared talent framework and caches each school's choices
 * and derived modifiers for the local player. The constructor builds one tree per discipline, and
 * that tree's index doubles as the MagicSchool value. Bind loads every tree's saved choices from
 * the player's custom data once per player, and For hands the cached modifiers to the spell hooks.
 * Learning and resetting write the new state back to custom data, refresh the cached modifiers and
 * ask the action provider to refresh talent usage.
 */
using System; using System.Collections.Generic; using PRIRONOR.Foundation.Public.Talents; using PRIRONOR.Magic.Kernel; using PRIRONOR.Magic.Definitions; using PRIRONOR.Magic.Progression;
namespace PRIRONOR.Magic.Talents {
    internal sealed class MagicTalentProvider : ITalentProvider, ITalentTreeAvailability {
        private static readonly string[] Disciplines = new[] { "fire", "water", "wind", "earth", "healing", "detox", "barrier", "gravity", "summoning" };
        private static readonly string[] Branches = new[] { "focus", "efficient", "fluid", "reach", "reserve", "austere", "intense", "agile", "precise", "sober", "burst", "veteran", "offensive", "versatile" };
        private static readonly string[] SchoolIcons = new[] { "talent.potency", "talent.water", "talent.mobility", "talent.defense", "talent.healing", "talent.detox", "talent.barrier", "talent.area", "talent.summoning" };
        private static readonly string[] Icons = new[] { "talent.damage", "talent.mana", "talent.cooldown", "talent.precision", "talent.duration", "talent.mana", "talent.potency", "talent.cooldown", "talent.precision", "talent.mana", "talent.doublecast", "talent.mana", "talent.potency", "talent.duration" };
        private readonly TalentTreeDefinition[] _trees; private readonly string[] _keys; private readonly TalentChoiceState[] _states; private readonly MagicTalentModifiers[] _modifiers; private Player _player;
        internal static readonly MagicTalentProvider Instance = new MagicTalentProvider();
        public string ProviderId { get { return "magic.talents"; } }
        private MagicTalentProvider() {
            // These arrays are parallel and indexed by discipline position.
            _trees = new TalentTreeDefinition[Disciplines.Length]; _keys = new string[Disciplines.Length]; _states = new TalentChoiceState[Disciplines.Length]; _modifiers = new MagicTalentModifiers[Disciplines.Length];
            for (int school = 0; school < Disciplines.Length; school++) {
                string tree = "magic." + Disciplines[school];
                List<TalentNodeDefinition> nodes = new List<TalentNodeDefinition>(Branches.Length + 1);
                for (int tier = 0; tier < Branches.Length; tier++) {
                    bool summoningReachOverload = Disciplines[school] == "summoning" && Branches[tier] == "reach";
                    // Only focus (index 0), burst (index 10) and summoning's reach get
                    // school-specific text keys. The school icon goes only to focus and burst.
                    string prefix = "talent_" + (((tier == 0 || tier == 10) || summoningReachOverload ? Disciplines[school] + "_" : "") + Branches[tier]);
                    // The fourteen branches pair up into tiers 1 to 7 with columns 0 and 1; for
                    // example, index 10 "burst" lands in tier 6, column 0.
                    nodes.Add(new TalentNodeDefinition(tree + "." + Branches[tier], tier / 2 + 1, tier % 2, prefix + "_name", prefix + "_effect", prefix + "_detail", tier == 0 || tier == 10 ? SchoolIcons[school] : Icons[tier]));
                }
                // A third tier-6 option, echo, exists only if some catalog spell of that school
                // can echo.
                if (HasEchoSpell((MagicSchool)school)) nodes.Add(new TalentNodeDefinition(tree + ".echo", 6, 2, "talent_" + Disciplines[school] + "_echo_name", "talent_" + Disciplines[school] + "_echo_effect", "talent_" + Disciplines[school] + "_echo_detail", "talent.doublecast"));
                _trees[school] = new TalentTreeDefinition(tree, "talent_tree_" + Disciplines[school], nodes); _keys[school] = "PRIRONOR.Magic.v2.Talents." + Disciplines[school]; }
        }
        public IReadOnlyList<TalentTreeDefinition> GetTrees() { return _trees; }
        private static bool HasEchoSpell(MagicSchool school) { foreach (MagicSpellDefinition spell in MagicSpellCatalog.All) if (spell.School == school && MagicPowerRules.CanEcho(spell)) return true; return false; }
        public string GetText(string key) { return Localization.Tr.Get(key); }
        /// <summary>
        /// Points equal rank, clamped to 0–7, minus the tiers already chosen, and never go below
        /// zero: rank 4 with two choices leaves 2.
        /// </summary>
        internal int AvailablePoints(string treeId) { if (string.IsNullOrEmpty(treeId)) return 0; int rank = Math.Max(0, Math.Min(7, GetRank(treeId))); int claimed = 0; for (int tier = 1; tier <= 7; tier++) { if (!string.IsNullOrEmpty(GetChoice(treeId, tier))) claimed++; } return Math.Max(0, rank - claimed); }
        public bool IsAvailable(string treeId) { Bind(Player.m_localPlayer); int index = Index(treeId); return index >= 0 && _states[index].IsReadable; }
        private int Index(string tree) { for (int i = 0; i < _trees.Length; i++) if (_trees[i].Id == tree) return i; return -1; }
        private void Bind(Player player) {
            // Reloads only when the player changes or Release has cleared the cache. A null player
            // reads every state from a null string.
            if (ReferenceEquals(_player, player) && _states[0] != null) return;
            _player = player;
            for (int i = 0; i < _trees.Length; i++) {
                string stored = null; if (player != null) player.m_customData.TryGetValue(_keys[i], out stored);
                _states[i] = TalentChoiceState.Read(stored, _trees[i]); _modifiers[i] = MagicTalentModifiers.Read(_states[i]);
            }
        }
        /// <summary>
        /// Returns zero for an unknown tree or no local player, and zero until the school is known
        /// through rank, affinity, or a known spell whose primary or secondary school matches.
        /// Otherwise it returns rank plus one, capped at 7, so a known school at rank 0 already
        /// grants one point.
        /// </summary>
        public int GetRank(string treeId) { int index = Index(treeId); Player player = Player.m_localPlayer; if (index < 0 || player == null) return 0; MagicSchool school = (MagicSchool)index; bool known = MagicProgressionRuntime.GetRank(player, school) > 0 || MagicProgressionRuntime.GetAffinityPoints(player, school) > 0; var specs = MagicSpellCatalog.All; for (int i = 0; !known && i < specs.Length; i++) { if (specs[i].School != school && specs[i].SecondarySchool != school) continue; if (Learning.MagicSpellKnowledge.Knows(player, specs[i])) known = true; } return known ? Math.Max(0, Math.Min(7, MagicProgressionRuntime.GetRank(player, (MagicSchool)index) + 1)) : 0; }
        public string GetChoice(string treeId, int tier) { Bind(Player.m_localPlayer); int index = Index(treeId); return index >= 0 && _states[index].IsReadable ? _states[index].Choice(tier) : null; }
        public bool TryLearn(string treeId, string nodeId) {
            Bind(Player.m_localPlayer); int index = Index(treeId);
            if (index < 0 || _player == null || !_player.IsOwner() || _player.IsDead()) return false;
            // The state enforces the rank limit. On success the choice is saved at once, so it
            // persists with the player.
            if (!_states[index].TryLearn(TalentChoiceState.Find(_trees[index], nodeId), GetRank(treeId))) return false;
            _player.m_customData[_keys[index]] = _states[index].Write(); _modifiers[index] = MagicTalentModifiers.Read(_states[index]); MagicActionProvider.RefreshTalentUsage(); return true;
        }
        public bool TryReset(string treeId) {
            Bind(Player.m_localPlayer); int index = Index(treeId);
            // A reset requires an owned, living player who is not attacking or teleporting and has
            // the Rested status effect.
            if (index < 0 || _player == null || !_player.IsOwner() || _player.IsDead() || _player.InAttack() || _player.IsTeleporting() || !_player.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("Rested")) || !_states[index].IsReadable) return false;
            // Reads an empty state from null and saves it, clearing every tier of that school.
            _states[index] = TalentChoiceState.Read(null, _trees[index]); _modifiers[index] = MagicTalentModifiers.Read(_states[index]); _player.m_customData[_keys[index]] = _states[index].Write(); MagicActionProvider.RefreshTalentUsage(); return true;
        }
        /// <summary>
        /// Drops the cache only for the bound player, so the next Bind reloads from custom data.
        /// </summary>
        internal void Release(Player player) { if (!ReferenceEquals(_player, player)) return; _player = null; Array.Clear(_states, 0, _states.Length); Array.Clear(_modifiers, 0, _modifiers.Length); }
        internal MagicTalentModifiers For(Player player, MagicSchool school) { return For(player, (int)school); }
        /// <summary>
        /// Any player other than the local one, or an out-of-range index, gets Identity, so remote
        /// casters never see talent scaling.
        /// </summary>
        internal MagicTalentModifiers For(Player player, int index) { if (player == null || player != Player.m_localPlayer || index < 0 || index >= _modifiers.Length) return MagicTalentModifiers.Identity; Bind(player); return _modifiers[index]; }
    }
}
