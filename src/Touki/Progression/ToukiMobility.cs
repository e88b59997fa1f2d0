/*
 * Wires the Tōki movement and stamina layer into Valheim. ToukiSwimSwitches binds admin-only
 * config entries. Until Bind runs, it returns the same defaults it binds with, so callers can read
 * it at any time. Harmony postfixes on SEMan scale each stamina cost by one minus
 * ToukiStaminaPassive.Cut, a cut only the local player with Tōki receives, and they cap the jump
 * cost. A prefix/postfix pair on Player.UseStamina measures the stamina actually spent and feeds
 * it to ToukiTrainingEffort, as ObserveHit does with hits. ToukiTrainingEffort scales that effort
 * by the player's condition before storing it.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Touki.Resources;
using UnityEngine;

namespace PRIRONOR.Touki.Progression
{
    // Interruptores y valores de movilidad: nadar, correr, saltar, doble salto y paso,
    // con un interruptor por mejora, editables solo por administradores.
    internal static class ToukiSwimSwitches
    {
        /// <summary>
        /// Each bool switch reads as on while its entry is still null, that is, before Bind has
        /// run.
        /// </summary>
        internal static bool PassiveRun { get { return _run == null || _run.Value; } }
        internal static bool PassiveJump { get { return _jump == null || _jump.Value; } }
        internal static bool JumpStaminaRelief { get { return _jumpRelief == null || _jumpRelief.Value; } }
        internal static bool DoubleJump { get { return _airJump == null || _airJump.Value; } }
        internal static bool Step { get { return _step == null || _step.Value; } }
        /// <summary>
        /// Numeric values fall back to the same defaults passed to Bind below, so reading them
        /// before Bind gives the default behaviour.
        /// </summary>
        internal static float AirJumpCost { get { return _airCost != null ? _airCost.Value : 8f; } }
        internal static int AirJumpLevel { get { return _airLevel != null ? _airLevel.Value : 6; } }
        internal static int AirJumpMantleBelowLevel { get { return _airMantleBelow != null ? _airMantleBelow.Value : 10; } }
        internal static float AirJumpImpulsePerLevel { get { return _airImpulse != null ? _airImpulse.Value : 0.05f; } }
        internal static float StepSpeed { get { return _stepSpeed != null ? _stepSpeed.Value : 16f; } }
        internal static float RelaxedRecovery { get { return _relaxedRecovery != null ? _relaxedRecovery.Value : 3f; } }

        internal static bool BodySpeed { get { return _body == null || _body.Value; } }
        internal static bool PassiveSwim { get { return _passive == null || _passive.Value; } }
        internal static bool StaminaSaving { get { return _stamina == null || _stamina.Value; } }
        internal static bool RelaxedSwim { get { return _relaxed == null || _relaxed.Value; } }
        /// <summary>
        /// Call this once with the plugin's ConfigFile; only after it do the getters above follow
        /// edited values. BepInEx clamps the range-bound entries to the AcceptableValueRange given.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            _body = config.Bind("Movement Switches", "SwimBodyBonusEnabled", true, ToukiServerConfig.Admin("Trained body makes swimming faster ([Body] SwimSpeedAtFullBody). false = vanilla swim speed from the body."));
            _passive = config.Bind("Movement Switches", "PassiveSwimBonusEnabled", true, ToukiServerConfig.Admin("Awakened Tōki swimming speed and acceleration bonus ([Passive Mobility] SwimBase/SwimPerStrength). false = removed."));
            _stamina = config.Bind("Movement Switches", "SwimStaminaSavingEnabled", true, ToukiServerConfig.Admin("Trained body spends less stamina swimming ([Body] SwimStaminaSavingAtFullBody). false = vanilla swim stamina."));
            _relaxed = config.Bind("Movement Switches", "RelaxedSwimEnabled", true, ToukiServerConfig.Admin("Awakened Tōki: calm swimming spends no stamina, recovers it and never drowns. false = vanilla stamina and drowning."));
            _run = config.Bind("Movement Switches", "PassiveRunBonusEnabled", true, ToukiServerConfig.Admin("Awakened Tōki running speed bonus ([Passive Mobility] RunBase/RunPerStrength). false = removed."));
            _jump = config.Bind("Movement Switches", "PassiveJumpBonusEnabled", true, ToukiServerConfig.Admin("Awakened Tōki jump height bonus ([Passive Mobility] JumpBase/JumpPerStrength). false = removed."));
            _jumpRelief = config.Bind("Movement Switches", "JumpStaminaReliefEnabled", true, ToukiServerConfig.Admin("Awakened: a jump costs at most 1 stamina (with the mantle, 1 Tōki and no stamina). false = vanilla jump stamina."));
            _airJump = config.Bind("Movement Switches", "DoubleJumpEnabled", true, ToukiServerConfig.Admin("Tōki double jump in the air. false = disabled."));
            _step = config.Bind("Movement Switches", "StepEnabled", true, ToukiServerConfig.Admin("Tōki Step (dash). false = disabled."));
            _airCost = config.Bind("Double Jump", "Cost", 8f, ToukiServerConfig.Admin("Tōki (or mana) paid per double jump.", new AcceptableValueRange<float>(0f, 50f)));
            _airLevel = config.Bind("Double Jump", "RequiredLevel", 6, ToukiServerConfig.Admin("Tōki level needed for the double jump.", new AcceptableValueRange<int>(1, 10)));
            _airMantleBelow = config.Bind("Double Jump", "MantleRequiredBelowLevel", 10, ToukiServerConfig.Admin("Below this level the double jump needs the mantle on. 1 = never needed, 11 = always needed.", new AcceptableValueRange<int>(1, 11)));
            _airImpulse = config.Bind("Double Jump", "ImpulsePerLevel", 0.05f, ToukiServerConfig.Admin("Extra double-jump impulse per Tōki level (up to level 10), on top of the vanilla jump force.", new AcceptableValueRange<float>(0f, 0.2f)));
            _stepSpeed = config.Bind("Step", "Speed", 16f, ToukiServerConfig.Admin("Step dash speed in m/s.", new AcceptableValueRange<float>(6f, 30f)));
            _relaxedRecovery = config.Bind("Relaxed Swim", "StaminaRecoveryPerSecond", 3f, ToukiServerConfig.Admin("Stamina recovered per second while swimming calmly.", new AcceptableValueRange<float>(0f, 10f)));
        }

        private const string Section = "Movement Switches";

        private static ConfigEntry<bool> _body, _passive, _stamina, _relaxed, _run, _jump, _jumpRelief, _airJump, _step;
        private static ConfigEntry<float> _airCost, _airImpulse, _stepSpeed, _relaxedRecovery;
        private static ConfigEntry<int> _airLevel, _airMantleBelow;
    }

    /// <summary>
    /// Registers the Dominion skill through Jotunn and keeps the returned SkillType for other code
    /// to read or raise.
    /// </summary>
    internal static class ToukiSkill
    {
        public static Skills.SkillType Dominion { get; private set; }

        public static void Register()
        {
            Texture2D icon = IconService.GetIcon("dominio");
            // Without the icon texture the skill is added with no sprite; otherwise the sprite
            // spans the whole texture with a centred pivot.
            Sprite sprite = icon != null ? Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f)) : null;
            Dominion = Jotunn.Managers.SkillManager.Instance.AddSkill(new Jotunn.Configs.SkillConfig
            {
                Identifier = "elriren.mt.touki.dominion", // intacto: los personajes conservan el progreso
                Name = Localization.Tr.Token("touki_skill_dominion"),
                Description = Localization.Tr.Token("touki_skill_dominion_description"),
                Icon = sprite,
                IncreaseStep = 1f
            });
        }
    }

    // Resistencia: la capa Touki reduce el coste real de correr, esquivar, atacar, bloquear,
    // nadar, agacharse y usar herramientas; el corte crece con el grado y se limita al 75%.
    internal static class ToukiStaminaPassive
    {
        internal const float BaseCut = 0.1f;
        internal const float CutPerStrength = 0.02f;
        internal const float MaxCut = 0.75f;
        internal const float MantleRunPerLevel = 0.04f;
        internal const float MantleAttackPerLevel = 0.04f;
        internal const float JumpCostAwakened = 1f;

        /// <summary>
        /// Example: levels 1, 2 and 3 give 1.2, 2.2 and 3.2. Level 4 jumps to 4.6, and level 10
        /// gives 4.6 + 6 × 1.82 = 15.52. Levels above 10 are held at the level-10 value.
        /// </summary>
        internal static float Strength(int level)
        {
            // Crecimiento suave hasta el nivel 4 y más fuerte desde ahí hasta el 10.
            if (level <= 0) return 0f;
            return level < 4
                ? 1.2f + ((level - 1) * 1f)
                : 4.6f + (Mathf.Min(level, 10) - 4) * 1.82f;
        }

        /// <summary>
        /// The cut is 0.06 plus 0.02 per point of Strength plus the mantle share. Example at level
        /// 10: 0.06 + 15.52 × 0.02 = 0.37 without mantle. With mantlePerLevel 0.04 and MantlePower
        /// 1 it is 0.37 + 0.4 = 0.77, which is clamped to 0.75.
        /// </summary>
        internal static float Cut(Character character, float mantlePerLevel = 0f)
        {
            // Other characters pass through the same SEMan hooks, but only the local player with
            // Tōki gets a cut; everyone else keeps the vanilla cost.
            if (character == null || character != Player.m_localPlayer || !ToukiState.HasTouki) return 0f;
            // Negative levels count as 0, so Strength returns 0 and the cut falls to the flat
            // 0.06.
            int level = Math.Max(0, ToukiState.CombatLevel);
            // El manto añade su parte por nivel, escalada por su potencia.
            return Mathf.Clamp(0.06f + (Strength(level) * ToukiStaminaPassive.CutPerStrength) + (level * mantlePerLevel * ToukiState.MantlePower), 0f, ToukiStaminaPassive.MaxCut);
        }
    }

    /// <summary>
    /// Run drain and dodge use the run mantle rate, attack and block use the attack rate, and swim,
    /// sneak and tool use get no mantle share.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyRunStaminaDrain))]
    internal static class ToukiRunStaminaPatch
    {
        static void Postfix(Character ___m_character, ref float drain)
        {
            // Example: a cut of 0.25 turns a drain of 10 into 7.5. Because Cut never exceeds 0.75,
            // at least a quarter of each cost remains.
            drain *= 1f - ToukiStaminaPassive.Cut(___m_character, ToukiStaminaPassive.MantleRunPerLevel);
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyDodgeStaminaUsage))]
    internal static class ToukiDodgeStaminaPatch
    {
        static void Postfix(Character ___m_character, ref float staminaUse)
        {
            staminaUse *= 1f - ToukiStaminaPassive.Cut(___m_character, ToukiStaminaPassive.MantleRunPerLevel);
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyAttackStaminaUsage))]
    internal static class ToukiAttackStaminaPatch
    {
        static void Postfix(Character ___m_character, ref float staminaUse)
        {
            staminaUse *= 1f - ToukiStaminaPassive.Cut(___m_character, ToukiStaminaPassive.MantleAttackPerLevel);
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyBlockStaminaUsage))]
    internal static class ToukiBlockStaminaPatch
    {
        static void Postfix(Character ___m_character, ref float staminaUse)
        {
            staminaUse *= 1f - ToukiStaminaPassive.Cut(___m_character, ToukiStaminaPassive.MantleAttackPerLevel);
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifySwimStaminaUsage))]
    internal static class ToukiSwimStaminaCutPatch
    {
        static void Postfix(Character ___m_character, ref float staminaUse)
        {
            staminaUse *= 1f - ToukiStaminaPassive.Cut(___m_character, 0f);
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifySneakStaminaUsage))]
    internal static class ToukiSneakStaminaPatch
    {
        static void Postfix(Character ___m_character, ref float staminaUse)
        {
            staminaUse *= 1f - ToukiStaminaPassive.Cut(___m_character, 0f);
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyHomeItemStaminaUsage))]
    internal static class ToukiToolStaminaPatch
    {
        static void Postfix(Character ___m_character, ref float staminaUse)
        {
            staminaUse *= 1f - ToukiStaminaPassive.Cut(___m_character, 0f);
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyJumpStaminaUsage))]
    internal static class ToukiJumpStaminaPatch
    {
        static void Postfix(Character ___m_character, ref float staminaUse)
        {
            // Unlike the scaling patches, this one caps the cost. A 10-stamina jump becomes 1,
            // while a cost already below 1 is left unchanged.
            if (___m_character == null || ___m_character != Player.m_localPlayer
                || !ToukiState.HasTouki || !ToukiSwimSwitches.JumpStaminaRelief) return;
            staminaUse = Mathf.Min(staminaUse, ToukiStaminaPassive.JumpCostAwakened);
        }
    }

    // El esfuerzo que enseña el cuerpo sale de tres fuentes reales: la resistencia que
    // de verdad se gasta, el daño recibido de otros atacantes y los golpes físicos dados
    // a criaturas que no son jugadores ni están domadas. El estado del jugador (comida,
    // noches sin dormir, combate reciente y salud) escala lo ganado.
    internal static class ToukiTrainingEffort
    {
        /// <summary>
        /// Keyed weakly by Player, so a session goes away with its player object rather than being
        /// kept alive by the table.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, Session> Sessions = new ConditionalWeakTable<Player, Session>();

        private sealed class Session
        {
            /// <summary>
            /// Starts far in the past so that a fresh session is never counted as in combat.
            /// </summary>
            internal float LastCombat = -999f;
        }

        private static Session SessionFor(Player player)
        {
            return Sessions.GetValue(player, _ => new Session());
        }

        /// <summary>
        /// Stamina is the default source; the UseStamina patch below uses it.
        /// </summary>
        internal static void Add(Player player, float effort)
        {
            Add(player, effort, ToukiEffortSource.Stamina);
        }

        internal static void Add(Player player, float effort, ToukiEffortSource source)
        {
            // Only the living local player earns effort.
            if (player == null || player != Player.m_localPlayer || player.IsDead()) return;
            Session session = SessionFor(player);
            // In combat means a hit given or taken within the last 8 seconds, as stamped by
            // ObserveHit.
            bool inCombat = Time.time - session.LastCombat < 8f;
            float multiplier = ToukiEffortRules.Multiplier(player.GetFoods().Count, ToukiProgressionRuntime.NightsWithoutSleep(player), inCombat, player.GetHealthPercentage());
            float gained = effort * multiplier;
            // Source totals are credited only when the store reports a positive gain, and each
            // call adds at most 100000 to them.
            if (ToukiProgressionStore.AddTrainingEffort(player.m_customData, gained) > 0f)
            {
                ToukiMilestoneStore.AddSourceEffort(player.m_customData, source, Mathf.Min(gained, 100000f));
            }
        }

        internal static void ObserveHit(Character victim, HitData hit)
        {
            Player local = Player.m_localPlayer;
            // Hits without a victim or with no positive total damage are ignored, as is everything
            // while the local player is missing or dead.
            if (local == null || local.IsDead() || hit == null || victim == null || hit.GetTotalDamage() <= 0f) return;
            Character attacker = hit.GetAttacker();
            // Damage from any attacker other than the local player counts as effort equal to the
            // damage taken, and it restarts the combat window.
            if (victim == local && attacker != null && attacker != local)
            {
                SessionFor(local).LastCombat = Time.time;
                Add(local, hit.GetTotalDamage(), ToukiEffortSource.Damage);
                return;
            }
            // Hits on players or tamed creatures neither start combat nor teach.
            if (attacker == local && !(victim is Player) && !victim.IsTamed())
            {
                SessionFor(local).LastCombat = Time.time;
                // Non-physical hits still refresh the combat window but give no effort.
                if (ToukiBodyReader.IsPhysicalSkill(hit.m_skill))
                {
                    Add(local, ToukiMilestoneRules.CombatEffort(hit.GetTotalDamage()), ToukiEffortSource.Combat);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
    internal static class ToukiEffortPatch
    {
        /// <summary>
        /// For any character other than the local player, -1 is stored as a sentinel so that
        /// Postfix skips it.
        /// </summary>
        static void Prefix(Player __instance, out float __state)
        {
            __state = __instance == Player.m_localPlayer ? __instance.GetStamina() : -1f;
        }

        static void Postfix(Player __instance, float __state)
        {
            if (__state < 0f || __instance == null || __instance.m_customData == null) return;
            // Example: stamina 50 before and 42 after gives 8 effort. An unchanged or risen value
            // returns early, as does a NaN or infinite difference.
            float spent = __state - __instance.GetStamina();
            if (spent <= 0f || float.IsNaN(spent) || float.IsInfinity(spent)) return;
            ToukiTrainingEffort.Add(__instance, spent);
        }
    }
}
