/*
 * Harmony patches and a component turn a spawned body into a decoy. DecoyInstance registers each
 * live body in Bodies, keyed by the Character's instance id, and in Instances. The patches look up
 * Bodies to send RPC_Damage to Receive, to skip ApplyDamage and to replace hover text. Decoy state
 * lives in the ZDO (caster id, hits left, expiry in milliseconds), so every peer derives Active
 * from it. Only the ZDO owner changes that state or closes the body; other peers ask the owner
 * through RPCs. The ApplyDamage transpiler also redirects its single SetHealth call to
 * TransfusionDamageRpc.SetResolvedHealth for every character.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Net;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Magic.Progression;
using PRIRONOR.Magic.Runtime;
using UnityEngine;
namespace PRIRONOR.Magic.Execution.Decoys {
    /// <summary>
    /// Damage arriving at a decoy body is counted by the decoy instead
    /// of being applied to its health.
    /// </summary>
    [HarmonyPatch]
    internal static class DecoyDamagePatch {
        private static MethodBase TargetMethod() {
            return AccessTools.Method(typeof(Character), "RPC_Damage");
        }
        /// <summary>
        /// Returning false skips the original RPC for decoy bodies; every other character returns
        /// true and takes damage normally.
        /// </summary>
        private static bool Prefix(Character __instance, long sender, HitData hit) {
            if (!DecoyInstance.Bodies.TryGetValue(__instance.GetInstanceID(), out DecoyInstance decoy)) return true;
            decoy.Receive(sender, hit);
            return false;
        }
    }
    /// <summary>
    /// A decoy body never applies damage to itself; it only counts hits.
    /// For every other character, the single health write of
    /// ApplyDamage is routed through Transfusion together with the hit.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class DecoyEnvironmentalDamagePatch {
        /// <summary>
        /// False skips ApplyDamage only for registered decoy bodies; the transpiled body still runs
        /// for every other character.
        /// </summary>
        private static bool Prefix(Character __instance) {
            return !DecoyInstance.Bodies.ContainsKey(__instance.GetInstanceID());
        }
        [HarmonyPriority(Priority.First)]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo setHealth = AccessTools.Method(typeof(Character), "SetHealth");
            MethodInfo resolved = AccessTools.Method(typeof(TransfusionDamageRpc), "SetResolvedHealth");
            int found = 0;
            for (int index = 0; index < code.Count; index++) {
                if (code[index].Calls(resolved)) {
                    found++;
                    continue;
                }
                if (!code[index].Calls(setHealth)) continue;
                found++;
                CodeInstruction hitArgument = new CodeInstruction(OpCodes.Ldarg_1);
                // Labels and exception blocks move onto the inserted load so branches that
                // targeted the call now land before the hit is pushed.
                hitArgument.labels.AddRange(code[index].labels);
                code[index].labels.Clear();
                hitArgument.blocks.AddRange(code[index].blocks);
                code[index].blocks.Clear();
                // After the insert, index++ points back at the original call instruction, which is
                // then retargeted in place.
                code.Insert(index++, hitArgument);
                code[index].opcode = OpCodes.Call;
                code[index].operand = resolved;
            }
            if (found != 1)
                throw new InvalidOperationException("Transfusion requires exactly one Character.ApplyDamage SetHealth call.");
            return code;
        }
    }
    [HarmonyPatch(typeof(Character), "GetHoverText")]
    internal static class DecoyHoverPatch {
        private static void Postfix(Character __instance, ref string __result) {
            if (DecoyInstance.Bodies.TryGetValue(__instance.GetInstanceID(), out DecoyInstance decoy)) __result = decoy.GetHoverText();
        }
    }
    /// <summary>
    /// Looking at a decoy shows what it is, and `Use` lets its caster
    /// dismantle a spent Earth Decoy standing close by.
    /// </summary>
    internal sealed class DecoyInstance : MonoBehaviour, Hoverable, Interactable {
        /// <summary>
        /// ZDO keys shared by all peers; Until holds the expiry as network time in milliseconds.
        /// </summary>
        internal const string CasterKey = "PRIRONOR.Magic.Decoy.Caster";
        internal const string UntilKey = "PRIRONOR.Magic.Decoy.Until";
        internal const string HitsKey = "PRIRONOR.Magic.Decoy.Hits";
        private const string BrokenKey = "PRIRONOR.Magic.Decoy.Broken";
        private const string PracticedKey = "PRIRONOR.Magic.Decoy.Practiced";
        /// <summary>
        /// Keyed by Character.GetInstanceID, as read by the damage, hover, hostility and target
        /// hooks.
        /// </summary>
        internal static readonly Dictionary<int, DecoyInstance> Bodies = new Dictionary<int, DecoyInstance>();
        /// <summary>
        /// Scanned by ReplacePrevious and by the target rule.
        /// </summary>
        internal static readonly List<DecoyInstance> Instances = new List<DecoyInstance>();
        /// <summary>
        /// Guards against adding twice, and lets OnDestroy after OnDisable remove nothing.
        /// </summary>
        private bool _registered;
        /// <summary>
        /// Set once by Close; after that the decoy is never Active and Close and Receive return
        /// early.
        /// </summary>
        private bool _closing;
        /// <summary>
        /// Per-peer flag so the caster's client records the useful cast at most once.
        /// </summary>
        private bool _practiceConfirmed;
        private string _hoverText;
        private string _hoverName;
        internal Character Body { get; private set; }
        internal ZNetView View { get; private set; }
        internal bool Mirage { get; private set; }
        internal long CasterId {
            // Reads 0 when the view has no valid ZDO.
            get { return Data != null ? Data.GetLong(CasterKey) : 0L; }
        }
        private ZDO Data {
            get { return View != null && View.IsValid() ? View.GetZDO() : null; }
        }
        /// <summary>
        /// The Mirage always shows its name only; the Earth Decoy adds the Use prompt only while it
        /// is not Active, matching when Interact works.
        /// </summary>
        private void RefreshHover() {
            _hoverName = Tr.Get(Mirage ? "spell_water_mirage_name" : "spell_earth_decoy_name");
            _hoverText = Mirage || Active ? _hoverName
                : _hoverName + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Tr.Get("decoy_dismantle");
        }
        /// <summary>
        /// Example: Until 125000 and network time 120.0 s give 120000 &lt; 125000, so it is active
        /// while hits remain above zero.
        /// </summary>
        internal bool Active {
            get {
                return !_closing && Data != null && Data.GetInt(HitsKey) > 0 && ZNet.instance != null
                       && Data.GetLong(UntilKey) > (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
            }
        }
        /// <summary>
        /// Mirage is detected by the object-name prefix, so instantiated clones of the Mirage
        /// prefab match too; RPCs are registered only when the body has a Character and a valid
        /// ZDO.
        /// </summary>
        private void Awake() {
            Body = GetComponent<Character>();
            View = GetComponent<ZNetView>();
            Mirage = name.StartsWith("MT_Magic_WaterMirage", StringComparison.Ordinal);
            if (Body == null || Data == null) return;
            View.Register("MT_DecoyRemove", RemoveRequested);
            View.Register("MT_DecoyClearRef", ClearReference);
            View.Register("MT_DecoyPractice", ConfirmPractice);
            View.Register("MT_DecoyReplace", ReplaceRequested);
            RefreshHover();
        }
        private void OnEnable() {
            if (Body == null || Data == null || _registered) return;
            Bodies[Body.GetInstanceID()] = this;
            Instances.Add(this);
            _registered = true;
            // Every peer polls every 0.5 s; the first poll runs 0.5 s after enabling.
            InvokeRepeating(nameof(LifetimeStep), 0.5f, 0.5f);
        }
        private void OnDisable() {
            CancelInvoke();
            if (!_registered) return;
            Bodies.Remove(Body.GetInstanceID());
            Instances.Remove(this);
            _registered = false;
        }
        private void OnDestroy() { OnDisable(); }
        /// <summary>
        /// Only the owner writes. Example: a network time of 100 s and a 30 s duration store 130000
        /// as expiry; clearing m_aiSkipTarget makes the body targetable.
        /// </summary>
        internal void Initialize(Player caster, int rank) {
            if (Data == null || !View.IsOwner()) return;
            Data.Set(CasterKey, caster.GetPlayerID());
            Data.Set(HitsKey, DecoyRules.HitCapacity(rank));
            Data.Set(UntilKey, (long)((ZNet.instance.GetTimeSeconds()
                                       + DecoyRules.DurationSeconds(rank)) * 1000.0));
            Body.m_aiSkipTarget = false;
            Body.AddNoise(20f);
            RefreshHover();
        }
        /// <summary>
        /// Every peer updates targetability and hover from the ZDO. Only the owner enforces
        /// lifetime: a caster who is missing, dead or teleporting zeroes the expiry. A Mirage
        /// closes as soon as it is not Active, while a spent Earth Decoy stays until it is
        /// dismantled or replaced.
        /// </summary>
        private void LifetimeStep() {
            if (Data == null) return;
            Body.m_aiSkipTarget = !Active;
            RefreshHover();
            if (!View.IsOwner() || _closing) return;
            if (Active) {
                Player caster = FindCaster();
                if (caster != null && !caster.IsDead() && !caster.IsTeleporting()) return;
                Data.Set(UntilKey, 0L);
            }
            if (Mirage) Close(false);
        }
        /// <summary>
        /// Returns null when the caster is not loaded on this peer.
        /// </summary>
        internal Player FindCaster() {
            List<Player> players = Player.GetAllPlayers();
            long id = CasterId;
            for (int index = 0; index < players.Count; index++)
                if (players[index] != null && players[index].GetPlayerID() == id) return players[index];
            return null;
        }
        /// <summary>
        /// 100 is 10 m squared; a decoy whose caster is not found here attracts no one.
        /// </summary>
        internal bool Eligible(Character enemy) {
            if (enemy == null || enemy.IsPlayer() || enemy.IsDead() || enemy.IsTamed() || enemy.IsBoss() || !Active) return false;
            Player caster = FindCaster();
            if (caster == null || caster.IsDead() || !BaseAI.IsEnemy(enemy, caster)) return false;
            return (enemy.transform.position - base.transform.position).sqrMagnitude <= 100f;
        }
        internal void Receive(long sender, HitData hit) {
            if (Data == null || !View.IsOwner() || _closing || hit == null || hit.GetTotalDamage() <= 0f) return;
            Character source = hit.GetAttacker();
            if (source == null || source.IsPlayer() || source.IsTamed() || source.IsDead()) return;
            // The attacker must be owned by the peer that sent the hit
            // and be hostile to the decoy.
            if (source.GetOwner() != sender || !BaseAI.IsEnemy(source, Body) || !Active) return;
            // Hits from attackers farther than 100 m are not counted.
            if ((source.transform.position - transform.position).sqrMagnitude > 10000f) return;
            // Example: 3 hits left becomes 2; with 1 left the count reaches 0 and the decoy closes
            // as broken.
            int remaining = Data.GetInt(HitsKey);
            if (remaining <= 0) return;
            Data.Set(HitsKey, remaining - 1);
            // Kept in the ZDO, so the practice RPC goes out once per decoy even if ownership
            // changes.
            if (!Data.GetBool(PracticedKey)) {
                Data.Set(PracticedKey, true);
                View.InvokeRPC(ZNetView.Everybody, "MT_DecoyPractice");
            }
            if (remaining == 1) Close(true);
        }
        private void ConfirmPractice(long sender) {
            // Accepted only from the current ZDO owner, and acted on only by the caster's own
            // client.
            if (_practiceConfirmed || Data == null || sender != View.GetZDO().GetOwner()) return;
            Player player = Player.m_localPlayer;
            if (player == null || player.GetPlayerID() != CasterId) return;
            _practiceConfirmed = true;
            if (MagicSpellCatalog.TryGet(Mirage ? "water_mirage" : "earth_decoy", out MagicSpellDefinition spell)) MagicProgressionRuntime.RecordUsefulCast(player, spell);
        }
        /// <summary>
        /// Ends the decoy: it stops being a target, a broken Mirage
        /// splashes, the caster's record is cleared and the body is
        /// destroyed.
        /// </summary>
        private void Close(bool broken) {
            // _closing is set first so a re-entrant call returns; zeroing Until makes the decoy
            // inactive for every peer reading the ZDO.
            if (_closing || Data == null || !View.IsOwner()) return;
            _closing = true;
            Data.Set(UntilKey, 0L);
            Data.Set(BrokenKey, broken);
            Body.m_aiSkipTarget = true;
            if (broken && Mirage) Splash();
            View.InvokeRPC(ZNetView.Everybody, "MT_DecoyClearRef");
            // The record is also cleared directly on this peer before the body is destroyed.
            ClearReference(View.GetZDO().GetOwner());
            ZNetScene instance = ZNetScene.instance;
            if (instance != null) instance.Destroy(gameObject);
        }
        /// <summary>
        /// Plays a water splash and makes every enemy of the caster within
        /// three metres and in clear line wet.
        /// </summary>
        private void Splash() {
            Vector3 point = transform.position;
            MagicFx.Visual("vfx_water_hit", point, 1f);
            Player owner = FindCaster();
            if (owner == null) return;
            List<Character> all = MagicQuery.All;
            for (int index = 0; index < all.Count; index++) {
                Character enemy = all[index];
                if (enemy == null || enemy == Body || enemy.IsPlayer() || enemy.IsTamed()
                    || enemy.IsDead() || !BaseAI.IsEnemy(owner, enemy)) continue;
                // 9 is 3 m squared; the line test starts 1 m above the decoy's base.
                if ((enemy.transform.position - point).sqrMagnitude > 9f
                    || Physics.Linecast(point + Vector3.up, enemy.GetCenterPoint(),
                        DecoyCastExecutor.GroundMask)) continue;
                // The hit carries no damage, only the Wet status effect, and cannot be dodged or
                // blocked.
                HitData hit = new HitData { m_statusEffectHash = "Wet".GetStableHashCode(),
                    m_point = enemy.GetCenterPoint(), m_dodgeable = false, m_blockable = false };
                hit.SetAttacker(owner);
                enemy.Damage(hit);
            }
        }
        private void ClearReference(long sender) {
            if (Data == null || sender != View.GetZDO().GetOwner()) return;
            Player player = Player.m_localPlayer;
            // Only the caster's client holds the Earth record, so other peers do nothing here.
            if (player != null && player.GetPlayerID() == CasterId) DecoyCastExecutor.ClearEarthRecord(player, Body.GetZDOID());
        }
        /// <summary>
        /// The owner closes the decoy at once; any other peer asks the
        /// owner to do it.
        /// </summary>
        internal void Replace() {
            if (Data == null) return;
            if (View.IsOwner()) Close(false);
            else View.InvokeRPC("MT_DecoyReplace");
        }
        private void ReplaceRequested(long sender) {
            if (Data == null || !View.IsOwner()) return;
            Player caster = FindCaster();
            // When the owner finds the caster, only the peer owning the caster may request
            // replacement.
            if (caster != null && caster.GetOwner() != sender) return;
            Close(false);
        }
        private void RemoveRequested(long sender) {
            if (Mirage || Active || Data == null
                || !View.IsOwner()) return;
            Player player = FindCaster();
            // Dismantling needs a spent Earth Decoy, a request from the caster's owning peer and
            // the caster within 4 m (16 is 4 squared).
            if (player == null || player.GetOwner() != sender
                || (player.transform.position - transform.position).sqrMagnitude > 16f) return;
            Close(false);
        }
        public float GetHoverOffset() { return 1.8f; }
        public string GetHoverName() { return _hoverName ?? string.Empty; }
        public string GetHoverText() { return _hoverText ?? string.Empty; }
        public bool Interact(Humanoid user, bool hold, bool alt) {
            // These checks mirror RemoveRequested on the client; the owner checks again before
            // closing.
            if (hold || Mirage || Active || !(user is Player)
                || ((Player)user).GetPlayerID() != CasterId || Data == null) return false;
            View.InvokeRPC("MT_DecoyRemove");
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
