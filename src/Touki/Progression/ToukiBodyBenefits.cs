/*
 * Computes the local player's body benefits from the skill-based body level and the Touki level,
 * and feeds them into the game through Harmony patches. Get caches one player's values and
 * recomputes at most every three seconds, unless Invalidate clears that window. Postfixes on SEMan
 * scale health and stamina regeneration, add carry weight and cut swim stamina use, each only for
 * the local player. A transpiler on Character.UpdateSwimming swaps the reads of swim speed and
 * acceleration for static methods that apply the body and passive swim bonuses.
 */
using HarmonyLib;
using PRIRONOR.Touki.Resources;
using PRIRONOR.Touki.Step;
using UnityEngine;

namespace PRIRONOR.Touki.Progression
{
    internal static class ToukiBodyBenefits
    {
        private const float RefreshSeconds = 3f;
        /// <summary>
        /// Single-entry cache shared by every caller: the player it belongs to, the time after
        /// which it is stale, and the values last computed.
        /// </summary>
        private static Player _player;
        private static float _nextRefresh;
        private static ToukiBodyBenefitValues _values;

        public static void Invalidate()
        {
            // Zero makes the next Get recompute, since Time.time is never below it. Config change
            // handlers call this so new settings apply at once.
            _nextRefresh = 0f;
        }

        public static ToukiBodyBenefitValues Get(Player player)
        {
            if (player == null) return default;
            float now = Time.time;
            // A hit needs the same player instance and an unexpired window. Any other player
            // recomputes and replaces the only cached entry.
            if (object.ReferenceEquals(player, _player) && now < _nextRefresh) return _values;

            float bodyLevel = ToukiBodyReader.Read(player).Total;
            float multiplier = ToukiProgressionRules.ToukiBodyMultiplier(
                ToukiState.IsAwakenedFor(player), ToukiState.GetLevel(player),
                ToukiConfig.ToukiBodyMultiplier, ToukiConfig.ToukiBodyMultiplierAtMax);
            // The awakened flag and level are read fresh for each field. SwimStaminaSaving is
            // capped at 0.6, so the swim patch always keeps at least 40% of stamina use.
            _values = new ToukiBodyBenefitValues
            {
                BodyLevel = bodyLevel,
                ToukiMultiplier = multiplier,
                MaxHealth = ToukiProgressionRules.BodyBenefit(bodyLevel, ToukiConfig.MaxHealthBonus, multiplier),
                ToukiHealth = ToukiVitalRules.Bonus(
                    ToukiState.IsAwakenedFor(player), ToukiState.GetLevel(player),
                    ToukiConfig.PassiveHealth),
                ToukiStamina = ToukiVitalRules.Bonus(
                    ToukiState.IsAwakenedFor(player), ToukiState.GetLevel(player),
                    ToukiConfig.PassiveStamina),
                HealthRegen = ToukiProgressionRules.BodyBenefit(bodyLevel, ToukiConfig.HealthRegenBonus, multiplier),
                StaminaRegen = ToukiProgressionRules.BodyBenefit(bodyLevel, ToukiConfig.StaminaRegenBonus, multiplier),
                SwimStaminaSaving = Mathf.Min(
                    0.6f, ToukiProgressionRules.BodyBenefit(bodyLevel, ToukiConfig.SwimStaminaSaving, multiplier)),
                SwimSpeed = ToukiProgressionRules.BodyBenefit(bodyLevel, ToukiConfig.SwimSpeedBonus, multiplier),
                CarryWeight = CarryRules.Extra(
                    bodyLevel, ToukiState.IsAwakenedFor(player), ToukiState.GetLevel(player))
            };
            _player = player;
            // Values stay fixed for three seconds even if skills or level change meanwhile;
            // computed at 10.0, they are reused until 13.0.
            _nextRefresh = now + RefreshSeconds;
            return _values;
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyHealthRegen")]
    internal static class ToukiBodyHealthRegenPatch
    {
        /// <summary>
        /// Harmony fills ___m_character from the SEMan instance's private m_character field. Other
        /// characters keep their multiplier unchanged.
        /// </summary>
        private static void Postfix(Character ___m_character, ref float regenMultiplier)
        {
            if (___m_character == null || ___m_character != Player.m_localPlayer) return;
            // A HealthRegen of 0.25 turns a multiplier of 1.2 into 1.2 × 1.25 = 1.5.
            regenMultiplier *= 1f + ToukiBodyBenefits.Get(Player.m_localPlayer).HealthRegen;
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
    internal static class ToukiBodyStaminaRegenPatch
    {
        private static void Postfix(Character ___m_character, ref float staminaMultiplier)
        {
            if (___m_character == null || ___m_character != Player.m_localPlayer) return;
            staminaMultiplier *= 1f + ToukiBodyBenefits.Get(Player.m_localPlayer).StaminaRegen;
        }
    }

    internal static class CarryRules
    {
        internal const float PerBodyLevel = 1f;
        internal const float PerToukiLevel = 40f;
        internal const float CapWithoutTouki = 200f;
        internal const float CapWithTouki = 600f;

        /// <summary>
        /// Touki levels count only when awakened, and awakening raises the cap from 200 to 600.
        /// Body 50 at level 4 gives 50 + 4 × 40 = 210, while an unawakened body of 250 is capped at
        /// 200. Negative inputs count as 0.
        /// </summary>
        internal static float Extra(float body, bool awakened, int toukiLevel)
        {
            int level = awakened ? Mathf.Max(0, toukiLevel) : 0;
            float raw = Mathf.Max(0f, body) * PerBodyLevel + level * PerToukiLevel;
            return Mathf.Min(raw, awakened ? CapWithTouki : CapWithoutTouki);
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyMaxCarryWeight")]
    internal static class ToukiBodyCarryWeightPatch
    {
        private static void Postfix(Character ___m_character, ref float limit)
        {
            if (___m_character == null || ___m_character != Player.m_localPlayer) return;
            limit += ToukiBodyBenefits.Get(Player.m_localPlayer).CarryWeight;
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifySwimStaminaUsage")]
    internal static class ToukiBodySwimStaminaPatch
    {
        private static void Postfix(Character ___m_character, ref float staminaUse)
        {
            // Zero or negative usage is left alone, so the saving only shrinks real costs.
            if (___m_character == null || ___m_character != Player.m_localPlayer || staminaUse <= 0f) return;
            if (!ToukiSwimSwitches.StaminaSaving) return;
            // A saving of 0.3 turns 10 stamina into 7.
            staminaUse *= 1f - ToukiBodyBenefits.Get(Player.m_localPlayer).SwimStaminaSaving;
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateSwimming")]
    internal static class ToukiBodySwimSpeedPatch
    {
        /// <summary>
        /// Existing calls to the replacement methods count as reads, so a method body already
        /// rewritten by this transpiler still passes the count check.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var speed = AccessTools.Field(typeof(Character), nameof(Character.m_swimSpeed));
            var acceleration = AccessTools.Field(typeof(Character), nameof(Character.m_swimAcceleration));
            var modifiedSpeed = AccessTools.Method(typeof(ToukiBodySwimSpeedPatch), nameof(ModifiedSpeed));
            var modifiedAcceleration = AccessTools.Method(typeof(ToukiBodySwimSpeedPatch), nameof(ModifiedAcceleration));
            int speedReads = 0;
            int accelerationReads = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(modifiedSpeed)) speedReads++;
                else if (instruction.Calls(modifiedAcceleration)) accelerationReads++;
                else if (instruction.LoadsField(speed))
                {
                    speedReads++;
                    // The static method takes the Character that the field load would have
                    // consumed and pushes a float, so the stack layout is unchanged.
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = modifiedSpeed;
                }
                else if (instruction.LoadsField(acceleration))
                {
                    accelerationReads++;
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = modifiedAcceleration;
                }
                yield return instruction;
            }

            // This check runs after every instruction has been yielded. The exact counts guard
            // against a changed method body, raising an exception rather than applying a partial
            // rewrite.
            if (speedReads != 1 || accelerationReads != 2)
            {
                throw new System.InvalidOperationException(
                    "Touki: Character.UpdateSwimming layout changed; expected one speed and two acceleration reads.");
            }
        }

        private static float ModifiedSpeed(Character character)
        {
            // Other characters, and states other than swimming, get the plain field value.
            if (character != Player.m_localPlayer || !character.IsSwimming()) return character.m_swimSpeed;
            ToukiAirJump.ObserveContact(character);
            float passive = ToukiSwimSwitches.PassiveSwim
                ? ToukiMobilityConfig.SwimBonus(Player.m_localPlayer) : 0f;
            float body = ToukiSwimSwitches.BodySpeed
                ? ToukiBodyBenefits.Get(Player.m_localPlayer).SwimSpeed : 0f;
            // The bonuses compound: body 0.15 and passive 0.2 give 1.15 × 1.2 = 1.38 times the
            // base speed. Each part is 0 when its switch is off.
            return character.m_swimSpeed * (1f + body) * (1f + passive);
        }

        private static float ModifiedAcceleration(Character character)
        {
            // Both acceleration reads get only the passive bonus; the body swim bonus affects
            // speed alone.
            return character.m_swimAcceleration *
                (character == Player.m_localPlayer && character.IsSwimming() && ToukiSwimSwitches.PassiveSwim
                    ? 1f + ToukiMobilityConfig.SwimBonus(Player.m_localPlayer) : 1f);
        }
    }
}
