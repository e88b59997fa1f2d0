/*
 * Runs the player's step dash, a short burst of forced horizontal movement. Execute checks the
 * player's state, the chain window and payment, then claims a slot from the foundation movement
 * service before charging eitr or stamina and recording cooldown and chain data in a per-player
 * session. While the step runs, the UpdateWalking postfix calls ApplyVelocity each walking update
 * to push the body. StepTrailVisual calls DrawTrail to leave afterimages. The movement service
 * ends the operation when Step returns false or Stop is called, and Stop releases the single
 * static slot.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Touki.Localization;
using PRIRONOR.Touki.Progression;
using PRIRONOR.Touki.Resources;
using PRIRONOR.Touki.UI;
using UnityEngine;

namespace PRIRONOR.Touki.Step
{
    public static class StepController
    {
        /// <summary>
        /// Per-player step state. LastUse starts far in the past, so no chain or invulnerability
        /// counts before the first step. UsedInAir allows only one airborne step until ground or
        /// water is touched.
        /// </summary>
        private sealed class StepSession
        {
            public float LastUse = -999f;
            public float CooldownUntil;
            public float CooldownTotal;
            public int Chain;
            public bool UsedInAir;
        }
        /// <summary>
        /// Harmony accessor for the Character's private rigidbody; Execute refuses to step when it
        /// yields null.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        /// <summary>
        /// Keyed weakly by Player, so a session lives only as long as its Player object. Clear
        /// swaps in a fresh table.
        /// </summary>
        private static ConditionalWeakTable<Player, StepSession> _sessions = new ConditionalWeakTable<Player, StepSession>();
        /// <summary>
        /// Status-effect hashes that forbid stepping. Any one of them blocks a new step and stops
        /// or freezes a running one.
        /// </summary>
        private static readonly int[] MovementBlocks =
        {
            "MT_Magic_WorldParalysis".GetStableHashCode(),
            "MT_Magic_ParitySeal".GetStableHashCode(),
            "MT_Sword_BowBind_v2".GetStableHashCode(),
            "MT_Paralisis".GetStableHashCode()
        };
        /// <summary>
        /// Shared list passed to NpcNeighborhood.Gather by EnemyAhead, reused across calls.
        /// </summary>
        private static readonly List<Character> AheadScan = new List<Character>(32);
        private static readonly Color TrailColor = new Color(0.35F, 0.75F, 1F, 0.24F);
        /// <summary>
        /// Only one step operation exists at a time. Execute refuses while it is set, and the
        /// operation's Stop clears it.
        /// </summary>
        private static StepMovementOperation _active;
        /// <summary>
        /// Active only while run input with horizontal movement is also held, the same condition
        /// under which ApplyVelocity pushes.
        /// </summary>
        internal static bool IsActiveFor(Player player) => _active != null && _active.Player == player && Running(player);
        private static StepSession Session(Player player) => player == null ? null : _sessions.GetValue(player, CreateSession);
        private static StepSession CreateSession(Player player) => new StepSession();
        public static float CooldownRemaining => Remaining(Player.m_localPlayer);
        public static float CooldownFraction
        {
            get
            {
                StepSession session = Session(Player.m_localPlayer);
                // For example, a total of 5 s with 2 s remaining gives 0.4; the result is 0 when
                // no cooldown was ever set.
                return session == null || session.CooldownTotal <= 0F ? 0F : Mathf.Clamp01(CooldownRemaining / session.CooldownTotal);
            }
        }
        internal static float CooldownTotal => Session(Player.m_localPlayer)?.CooldownTotal ?? 0F;
        /// <summary>
        /// True for 0.15 s after a step starts. The local-player check also guarantees Session is
        /// non-null here.
        /// </summary>
        internal static bool Invulnerable => Player.m_localPlayer != null && Time.time - Session(Player.m_localPlayer).LastUse < StepRules.InvulnerableSeconds;
        private static float Remaining(Player player) { StepSession session = Session(player); return session == null ? 0F : Mathf.Max(0F, session.CooldownUntil - Time.time); }

        /// <summary>
        /// Restores the air-step allowance whenever the player stands on ground or swims.
        /// </summary>
        internal static void ObserveGround(Player player) { if (player != null && (player.IsOnGround() || player.IsSwimming())) Session(player).UsedInAir = false; }
        /// <summary>
        /// Predicts how the next step in the current chain would be paid. Returns None when the
        /// chain is exhausted, movement is blocked, or no resource covers the cost.
        /// </summary>
        internal static ToukiPayment Payment(Player player)
        {
            StepSession session = Session(player);
            if (session == null) return ToukiPayment.None;
            int previous = StepRules.PreviousSteps(Time.time, session.LastUse, session.Chain, StepConfig.Window);
            if (StepRules.IsExhausted(previous, StepConfig.MaximumChain) || MovementBlocked(player)) return ToukiPayment.None;
            float cost = StepRules.ChargeCost(ToukiState.GetLevel(player), previous, StepConfig.CostPerChain);
            return StepRules.SelectPayment(ToukiState.IsMantleActiveFor(player), player.GetEitr(), player.GetStamina(), cost, StepConfig.WithoutMantle);
        }

        public static bool Execute(Player player)
        {
            // Only the local player may step, and only while alive, detached, not teleporting, not
            // staggered and not under a blocking effect.
            if (player == null || player != Player.m_localPlayer || player.IsDead() || player.IsAttached() || player.IsTeleporting() || player.IsStaggering() || MovementBlocked(player)) return false;
            // A running step or a pending cooldown rejects the request silently.
            if (_active != null || Remaining(player) > 0F) return false;
            if (!ToukiSwimSwitches.Step) return false;
            if (ToukiState.WearingMk) return false;
            if (!ToukiState.IsAwakenedFor(player) || !ToukiAbilityRules.CanUseStep(ToukiState.GetLevel(player))) { player.Message(MessageHud.MessageType.TopLeft, Tr.Value("touki_step_requires_level")); return false; }
            ObserveGround(player);
            StepSession session = Session(player);
            bool airborne = !player.IsOnGround() && !player.IsSwimming();
            if (airborne && session.UsedInAir) { player.Message(MessageHud.MessageType.TopLeft, Tr.Value("touki_step_air_used")); return false; }
            // A step inside the configured window continues the chain; a later one restarts it at
            // 0, which also resets the cost and recovery growth.
            int previousChain = StepRules.PreviousSteps(Time.time, session.LastUse, session.Chain, StepConfig.Window);
            if (StepRules.IsExhausted(previousChain, StepConfig.MaximumChain)) { player.Message(MessageHud.MessageType.TopLeft, Tr.Value("touki_step_exhausted")); return false; }
            Rigidbody body = Body(player);
            if (body == null || !MTFoundationPlugin.TryGetMovement(out IMovementService movement) || movement == null) return false;
            ToukiPayment payment = Payment(player);
            // If stamina payment is allowed or the mantle is on, the resource itself is short;
            // otherwise the message reports the missing mantle.
            if (payment == ToukiPayment.None) { player.Message(MessageHud.MessageType.TopLeft, Tr.Value(StepConfig.WithoutMantle || ToukiState.IsMantleActiveFor(player) ? "touki_insufficient_resource" : "touki_step_needs_mantle")); return false; }
            int level = ToukiState.GetLevel(player);
            // Example: level 10, one previous step, CostPerChain 0.5 gives (10 + 5) × 1.5 = 22.5
            // eitr, or 45 stamina.
            float charge = StepRules.ChargeCost(level, previousChain, StepConfig.CostPerChain);
            float duration = StepRules.Duration(level, payment);
            // Recovery is zero when the art rules grant free recovery for this level and chain
            // position.
            float recovery = ToukiArtRules.FreeRecovery(level, previousChain) ? 0F : StepRules.Recovery(level, StepConfig.Cooldown4, StepConfig.Cooldown10, EnemyAhead(player), StepConfig.BreakDistance, previousChain, StepConfig.CooldownPerChain);
            StepMovementOperation operation = new StepMovementOperation(player, body, duration);
            // The movement slot is claimed before paying, so a refused request costs nothing.
            if (!movement.TryStart(new MovementRequest(operation, 10), out IMovementToken token) || token == null) return false;
            bool paid = payment == ToukiPayment.MantleCharge ? player.HaveEitr(charge) : player.HaveStamina(charge * StepRules.StaminaPerCharge);
            // Affordability is rechecked after claiming; if it fails, the token is disposed to
            // release the slot.
            if (!paid) { token.Dispose(); return false; }
            // Only the eitr payment raises the Dominion skill.
            if (payment == ToukiPayment.Stamina) player.UseStamina(charge * StepRules.StaminaPerCharge); else { player.UseEitr(charge); player.RaiseSkill(ToukiSkill.Dominion); }
            // The cooldown spans duration plus recovery, both counted from now, so no step can
            // start before the current burst would end.
            operation.Token = token; _active = operation; session.LastUse = Time.time; session.Chain = previousChain + 1; session.UsedInAir = airborne; session.CooldownTotal = duration + recovery; session.CooldownUntil = Time.time + session.CooldownTotal;
            // The trail driver is added once per player object and reused by later steps.
            if (player.GetComponent<StepTrailVisual>() == null) player.gameObject.AddComponent<StepTrailVisual>();
            return true;
        }

        /// <summary>
        /// Horizontal input above 0.1 in length (0.01 squared) while Run or JoyRun is held.
        /// </summary>
        internal static bool Running(Player player) { if (player == null) return false; Vector3 move = player.GetMoveDir(); move.y = 0F; return move.sqrMagnitude > 0.01F && (ZInput.GetButton("Run") || ZInput.GetButton("JoyRun")); }
        /// <summary>
        /// Falls back to the facing direction when input is near zero; always returns a flat unit
        /// vector.
        /// </summary>
        internal static Vector3 Direction(Player player) { Vector3 move = player.GetMoveDir(); move.y = 0F; if (move.sqrMagnitude < 0.01F) { move = player.transform.forward; move.y = 0F; } return move.normalized; }
        internal static bool MovementBlocked(Player player) { SEMan manager = player.GetSEMan(); for (int i = 0; i < MovementBlocks.Length; ++i) if (manager.HaveStatusEffect(MovementBlocks[i])) return true; return false; }
        /// <summary>
        /// Detects a living enemy within 15 m horizontally and within about 45 degrees of the step
        /// direction (dot above 0.7). StepRules.Recovery can scale recovery by this result.
        /// </summary>
        private static bool EnemyAhead(Player player)
        {
            Vector3 direction = Direction(player);
            NpcNeighborhood.Gather(player.transform.position, 15F, AheadScan);
            foreach (Character character in AheadScan)
            {
                if (character == null || character == player || character.IsDead() || !BaseAI.IsEnemy(player, character)) continue;
                Vector3 delta = character.transform.position - player.transform.position; delta.y = 0F;
                if (delta.sqrMagnitude < 225F && Vector3.Dot(delta.normalized, direction) > 0.7F) return true;
            }
            return false;
        }

        /// <summary>
        /// Called for every character from the walking postfix; only the active operation's player
        /// is affected.
        /// </summary>
        internal static void ApplyVelocity(Character character) { if (_active != null && character == _active.Player) _active.ApplyVelocity(); }
        /// <summary>
        /// Ends a running step through its token and forgets all sessions, which clears chains and
        /// cooldowns.
        /// </summary>
        internal static void Clear()
        {
            _active?.Token?.Dispose(); _active = null;
            _sessions = new ConditionalWeakTable<Player, StepSession>();
        }

        internal static void DrawTrail(Player player) { if (_active != null && _active.Player == player) _active.DrawTrail(); }

        private sealed class StepMovementOperation : IMovementOperation
        {
            internal readonly Player Player;
            private readonly Rigidbody _body;
            private readonly float _duration;
            private float _elapsed;
            internal IMovementToken Token;
            private bool _stopped;
            private float _nextTrail;
            private Vector3 _trailPosition;

            internal StepMovementOperation(Player player, Rigidbody body, float duration) { Player = player; _body = body; _duration = duration; _trailPosition = player.transform.position; }
            public bool Step(float deltaTime)
            {
                // Returning false ends the operation; the interrupting conditions from Execute are
                // checked on every tick.
                if (_stopped || Player == null || Player.IsDead() || Player.IsAttached() || Player.IsTeleporting() || Player.IsStaggering() || MovementBlocked(Player)) return false;
                _elapsed += deltaTime; if (_elapsed >= _duration) return false;
                return true;
            }
            internal void ApplyVelocity()
            {
                if (_stopped || _body == null || Player == null || Player.IsDead() || Player.IsAttached() || Player.IsTeleporting() || Player.IsStaggering() || MovementBlocked(Player)) return;
                // Releasing run skips the push for that tick, but the operation keeps counting
                // toward its duration.
                if (!Running(Player)) return;
                // Replaces the horizontal velocity with the step speed and keeps the vertical
                // part, so falling and jumping still apply.
                Vector3 velocity = Direction(Player) * ToukiSwimSwitches.StepSpeed; _body.linearVelocity = new Vector3(velocity.x, _body.linearVelocity.y, velocity.z);
            }

            internal void DrawTrail()
            {
                // Runs at most once per 0.1 s, and only while running.
                if (Time.time < _nextTrail || !Running(Player)) return;
                _nextTrail = Time.time + 0.10F;
                Vector3 now = Player.transform.position;
                // Trails are drawn only after more than 2 m of travel since the last point; the
                // point stays fixed until then, so short moves accumulate.
                if ((now - _trailPosition).sqrMagnitude <= 4F) return;
                StepAfterimage.SpawnTrail(Player, _trailPosition, now, TrailColor);
                GameObject land = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fx_land") : null;
                if (land != null) UnityEngine.Object.Instantiate(land, now, Quaternion.identity);
                _trailPosition = now;
            }
            /// <summary>
            /// Clears the shared slot only if it still holds this operation, leaving a newer one
            /// untouched.
            /// </summary>
            public void Stop(MovementStopReason reason) { _stopped = true; if (ReferenceEquals(_active, this)) _active = null; }
        }
    }
    /// <summary>
    /// The postfix runs after the game's walking update, so the step velocity overrides it for that
    /// tick, both for the player and for NPC steps.
    /// </summary>
    [HarmonyPatch(typeof(Character), "UpdateWalking")] internal static class StepWalkingPatch { private static void Postfix(Character __instance) { StepController.ApplyVelocity(__instance); NpcStepRuntime.ApplyVelocity(__instance); } }
}
