/*
 * Keeps the Tōki status effects on the local player in step with its state and defines what those
 * effects do. ToukiStatusEffects registers two permanent effects once through Jotunn.
 * ToukiStatusUpdater then calls Refresh about once a second to heal, add or drop the passive, swap
 * its icon by grade and track sleepless nights. ToukiPassiveStatus and SleeplessStatus hook
 * Valheim's StatusEffect modifiers for speed, jump, regen, stamina, damage and skill gain, and the
 * passive builds its tooltip from the same rules. The rest covers learning the Roar from rune
 * stones, the arithmetic for missed nights and the admin-only config descriptions.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Icons;
using UnityEngine;

namespace PRIRONOR.Touki.Progression
{
    // Pasivos con iconos y valores reales: los estados Valheim muestran su tooltip nativo.
    // Dos estados, coexistiendo si corresponde: el Tōki general (cada grado evoluciona su
    // icono) y el trasnochado (solo si faltan noches de descanso).
    internal static class ToukiStatusEffects
    {
        /// <summary>
        /// These hashes come from the same names Register gives the effects, so SEMan lookups by
        /// hash find them.
        /// </summary>
        internal static readonly int PassiveHash = "MT_ToukiPasivo".GetStableHashCode();
        internal static readonly int SleeplessHash = "MT_Trasnochado".GetStableHashCode();

        private static bool _registered;
        private static Sprite _passiveNormalIcon;

        internal const string PassiveName = "MT_ToukiPasivo";
        internal const string SleeplessName = "MT_Trasnochado";

        internal static void Register()
        {
            // Skipped until Jotunn's ItemManager exists and after the first successful run, so
            // callers may invoke this repeatedly.
            if (_registered || ItemManager.Instance == null)
            {
                return;
            }

            Add<ToukiPassiveStatus>(PassiveName, "touki_se_passive", "touki_se_passive_tt", "insignia_toki_despierto");
            Add<SleeplessStatus>(SleeplessName, "touki_se_sleepless", "touki_se_sleepless_tt", "trasnochado");
            _registered = true;
        }

        private static void Add<T>(string id, string name, string tooltip, string icon) where T : StatusEffect
        {
            T effect = ScriptableObject.CreateInstance<T>();
            effect.name = id;
            effect.m_name = Localization.Tr.Token(name);
            effect.m_tooltip = Localization.Tr.Token(tooltip);
            Texture2D texture = IconService.GetIcon(icon);
            if (texture != null)
            {
                effect.m_icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }
            // The passive's registered icon is remembered as the fallback for grades without a
            // sprite.
            if (id == PassiveName)
            {
                _passiveNormalIcon = effect.m_icon;
            }
            effect.m_ttl = 0f; // permanentes
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
        }

        internal static void Refresh(Player p)
        {
            if (p == null || p.IsDead())
            {
                return;
            }
            // Appearance is published before any effect work, so it updates even when Refresh
            // returns early below.
            Resources.ToukiState.PublishAppearance(p);

            // Regeneración pasiva: escala con el Tōki, el grado y el manto.
            float regen = ToukiMasteryRules.HealthRegen(Resources.ToukiState.HasToukiFor(p),
                Resources.ToukiState.CombatLevelFor(p), Resources.ToukiState.IsMantleActiveFor(p));
            // Heals by the regen amount only while health is below its maximum.
            if (regen > 0f && p.GetHealth() < p.GetMaxHealth())
            {
                p.Heal(regen, false);
            }

            SEMan se = p.GetSEMan();
            bool toki = Resources.ToukiState.HasToukiFor(p);
            // The passive is added or removed only when its state changes, so repeated ticks do
            // not add it twice.
            if (toki && !se.HaveStatusEffect(PassiveHash))
            {
                se.AddStatusEffect(PassiveHash);
            }
            else if (!toki && se.HaveStatusEffect(PassiveHash))
            {
                se.RemoveStatusEffect(PassiveHash, true);
            }

            // El icono del pasivo acompaña la evolución del grado. Sin icono de grado
            // vuelve al dibujo normal del estado.
            StatusEffect passive = se.GetStatusEffect(PassiveHash);
            string grade = ToukiGradeRules.Id(Resources.ToukiState.CombatLevelFor(p));
            if (passive != null)
            {
                // With no grade id, or no action sprite for that grade, the registered icon is
                // restored.
                passive.m_icon = grade != null ? IconService.GetActionSprite(grade) ?? _passiveNormalIcon : _passiveNormalIcon;
            }

            int nights = ToukiProgressionRuntime.NightsWithoutSleep(p);
            SleeplessStatus status = se.GetStatusEffect(SleeplessHash) as SleeplessStatus;
            // With no missed nights the sleepless effect is removed and this refresh ends.
            if (nights <= 0)
            {
                if (status != null) se.RemoveStatusEffect(SleeplessHash, true);
                return;
            }
            if (status == null)
            {
                // The warning appears only when the effect is newly added, not on every tick.
                status = se.AddStatusEffect(SleeplessHash, true) as SleeplessStatus;
                if (status != null) p.Message(MessageHud.MessageType.Center, Localization.Tr.Value("touki_no_rest_warning"));
            }
            // Nights is rewritten on every tick so that the icon text and penalties follow the
            // current count.
            if (status != null) status.Nights = nights;
        }
    }

    // El pasivo cuenta textos y valores reales del magisterio: lo que el jugador lee en el
    // tooltip se calcula con las reglas de Touki, de modo que ninguna cifra miente.
    internal sealed class ToukiPassiveStatus : StatusEffect
    {
        // A partir de grado 7 la capa Touki también resiste el daño elemental nativo.
        internal const int ElementalWardLevel = 7;

        /// <summary>
        /// Grade 7 and above turns on the elemental Resistant modifiers and the ward line in the
        /// tooltip.
        /// </summary>
        internal static bool HasElementalWard { get { return Resources.ToukiState.CombatLevel >= ElementalWardLevel; } }

        /// <summary>
        /// Example: level 10 adds 0.4 to the regen multiplier; negative levels add nothing.
        /// </summary>
        internal static float RegenBonus { get { return Mathf.Max(0, Resources.ToukiState.CombatLevel) * 0.04f; } }

        /// <summary>
        /// Works out to the level times 0.035, held in 0..1. Level 10 gives 0.35, and
        /// ElementalResist then gives 1 − 0.65 × 0.5 = 0.675.
        /// </summary>
        internal static float MagicResist { get { return 1f - Mathf.Clamp01(1f - (Resources.ToukiState.CombatLevel * 0.035f)); } }
        internal static float ElementalResist { get { return 1f - ((1f - MagicResist) * 0.5f); } }

        public override void ModifyHealthRegen(ref float regenMultiplier)
        {
            regenMultiplier += RegenBonus;
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            if (character == null || character != Player.m_localPlayer) return;
            // Running and swimming both use the run bonus; walking speed is unchanged.
            if (character.IsRunning() || character.IsSwimming())
            {
                if (ToukiSwimSwitches.PassiveRun) speed *= 1f + ToukiMobilityConfig.RunBonus(character as Player);
            }
        }

        public override void ModifyJump(Vector3 baseJump, ref Vector3 jump)
        {
            // Only jumps made while running get the bonus.
            if (m_character == Player.m_localPlayer && ToukiSwimSwitches.PassiveJump && m_character.IsRunning())
            {
                jump *= 1f + ToukiMobilityConfig.JumpBonus(m_character as Player);
            }
        }

        public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
        {
            if (!HasElementalWard) return;
            modifiers.Apply(new List<HitData.DamageModPair> {
                new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Lightning, m_modifier = HitData.DamageModifier.Resistant }
            });
        }

        /// <summary>
        /// True only for a player with the mantle on whose combat level ToukiArtRules accepts for
        /// the given art level.
        /// </summary>
        private bool MantleArt(int level)
        {
            Player p = m_character as Player;
            return p != null && Resources.ToukiState.IsMantleActiveFor(p)
                && ToukiArtRules.Has(Resources.ToukiState.CombatLevelFor(p), level);
        }

        public override void ModifyStaminaRegen(ref float staminaRegen)
        {
            // Art 2 raises stamina regen by 15% and art 3 lowers block cost by 20%, both only
            // while the mantle is on.
            if (MantleArt(2)) staminaRegen *= 1.15f;
        }

        public override void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            if (MantleArt(3)) staminaUse *= 0.8f;
        }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            // Only the owning instance reduces the hit, to 90% of its damage, and only with mantle
            // art 7.
            if (hit != null && m_character != null && m_character.IsOwner() && MantleArt(7)) hit.m_damage.Modify(0.9f);
        }

        public override string GetIconText()
        {
            return Localization.Tr.Value("touki_se_level") + " " + Resources.ToukiState.CombatLevel;
        }

        /// <summary>
        /// The stamina cut shown leaves out the mantle share, because Cut is called with its
        /// default of 0. All percentages are rounded to whole numbers.
        /// </summary>
        public override string GetTooltipString()
        {
            Player p = m_character as Player;
            var body = ToukiBodyBenefits.Get(p);
            return Localization.Tr.Value("touki_se_passive_tt")
                + "\n\n" + Localization.Tr.Value("touki_se_level") + ": <color=orange>" + Resources.ToukiState.Level + "</color>"
                + "\n" + Localization.Tr.Value("body_journal_stamina_cut") + ": <color=orange>-" + (ToukiStaminaPassive.Cut(p) * 100f).ToString("0") + "%</color>"
                + "\n" + Localization.Tr.Value("body_journal_carry") + ": <color=orange>+" + body.CarryWeight.ToString("0") + "</color>"
                + "\n" + Localization.Tr.Value("touki_journal_body_health_bonus") + ": <color=orange>+" + body.MaxHealth.ToString("0") + "</color>"
                + "\n" + Localization.Tr.Value("touki_vital_health_bonus") + ": <color=orange>+" + body.ToukiHealth.ToString("0") + "</color>"
                + "\n" + Localization.Tr.Value("touki_vital_stamina_bonus") + ": <color=orange>+" + body.ToukiStamina.ToString("0") + "</color>"
                + "\n" + Localization.Tr.Value("touki_se_regen") + ": <color=orange>+" + (RegenBonus * 100f).ToString("0") + "%</color>"
                + "\n" + Localization.Tr.Value("touki_se_magic_resist") + ": <color=orange>-" + (MagicResist * 100f).ToString("0") + "%</color>"
                + (HasElementalWard
                    ? "\n" + Localization.Tr.Value("touki_se_elemental_ward") + ": <color=orange>-" + (ElementalResist * 100f).ToString("0") + "%</color>"
                    : "\n" + Localization.Tr.Value("touki_se_elemental_ward_locked").Replace("{0}", ElementalWardLevel.ToString()));
        }
    }

    internal sealed class SleeplessStatus : StatusEffect
    {
        public int Nights;
        /// <summary>
        /// Indexed by nights clamped to 0..5. For example, 3 nights keeps 35% of skill gain and 7
        /// nights keeps 10%.
        /// </summary>
        private static readonly float[] XpByNights = { 1f, 1f, 0.6f, 0.35f, 0.2f, 0.1f };
        public override string GetIconText() { return Nights <= 0 ? "" : Nights.ToString(); }
        /// <summary>
        /// Both this skill penalty and the stamina penalty below apply only while insomnia is
        /// enabled.
        /// </summary>
        public override void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
        { value *= ToukiRestConfig.InsomniaEnabled ? XpByNights[Mathf.Clamp(Nights, 0, XpByNights.Length - 1)] : 1f; }
        public override void ModifyStaminaRegen(ref float staminaRegen)
        { if (ToukiRestConfig.InsomniaEnabled && Nights >= 3) staminaRegen *= 1f - ToukiRestConfig.StaminaRegenPenalty; }
    }

    /// <summary>
    /// Runs only on an active GameObject. It throttles to one refresh per second of game time and
    /// also refreshes the journal when the plugin is present.
    /// </summary>
    internal sealed class ToukiStatusUpdater : MonoBehaviour
    {
        private float _next;
        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            ToukiStatusEffects.Refresh(Player.m_localPlayer);
            Kernel.MTToukiPlugin.Current?.RefreshJournal();
        }
    }

    // Leer una piedra rúnica puede enseñar el Rugido al jugador local.
    [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.Interact))]
    internal static class ToukiRuneStonePatch
    {
        static void Postfix(RuneStone __instance, Humanoid character, bool hold)
        {
            // Only a tap by the local player tries to teach. Exceptions are logged instead of
            // escaping the rune stone's own interaction.
            if (hold || !(character is Player player) || player != Player.m_localPlayer) return;
            try { Progression.ToukiRoarLearning.TryLearnFromRuneStone(player, __instance); }
            catch (Exception ex) { UnityEngine.Debug.LogException(ex); }
        }
    }

    public static class ToukiRestRules
    {
        /// <summary>
        /// Uses the configured length if it is finite and positive, otherwise the world day.
        /// Example: configured 0 with a world day of 30 gives 60, the floor. A non-finite or
        /// non-positive result gives 1800.
        /// </summary>
        public static float DayLengthSeconds(float configured, float worldDay)
        {
            float value = finite(configured) && configured > 0f ? configured : worldDay;
            return !finite(value) || value <= 0f ? 1800f : Math.Max(60f, value);
        }
        public static int MissedNights(double elapsed, float dayLength, int graceNights, bool enabled)
        {
            if (!enabled || double.IsNaN(elapsed) || double.IsInfinity(elapsed) || elapsed <= 0d || !finite(dayLength) || dayLength <= 0f) return 0;
            // Example: 5000 seconds elapsed, a 1800-second day and 1 grace night give floor(2.77)
            // − 1 = 1 missed night.
            double value = Math.Floor(elapsed / dayLength) - Math.Max(0, graceNights);
            // Clamped to 0 when the grace nights exceed the days passed, and to int.MaxValue for
            // huge spans.
            return (int)Math.Max(0d, Math.Min(int.MaxValue, value));
        }
        private static bool finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }

    // El Rugido se aprende de las piedras rúnicas; lo aprendido se guarda en el personaje.
    public static class ToukiRoarLearning
    {
        /// <summary>
        /// Both keys are written on learning, and either one counts as learned.
        /// </summary>
        public const string KeyAprendido = "MT.Core.GritoAprendido";
        public const string KeyAprendidoTouki = "MT.Touki.GritoAprendido";

        public static bool HasLearned(Player player)
        {
            if (player == null || player.m_customData == null) return false;
            return player.m_customData.ContainsKey(KeyAprendido)
                || player.m_customData.ContainsKey(KeyAprendidoTouki);
        }

        // Solo a partir del nivel 5. Antes, leer una piedra no bloquea ni penaliza:
        // se puede aprender al volver a leerla.
        public static bool CanLearn(Player player)
        {
            return player != null && PRIRONOR.Touki.Resources.ToukiState.GetLevel(player) >= 5;
        }

        public static bool TryLearnFromRuneStone(Player player, RuneStone runeStone)
        {
            if (player == null || runeStone == null || player.IsDead() || player.m_customData == null) return false;
            // An already learned Roar returns false with no message or new entry.
            if (HasLearned(player)) return false;

            if (!CanLearn(player)) return false;

            player.m_customData[KeyAprendido] = "1";
            player.m_customData[KeyAprendidoTouki] = "1";
            string message = PRIRONOR.Touki.Localization.Tr.Value("touki_roar_learned");
            // The built-in text is used whenever the localization value is empty.
            if (string.IsNullOrEmpty(message)) message = "¡Has aprendido el Rugido Agónico en la piedra rúnica!";
            player.Message(MessageHud.MessageType.Center, message);
            PRIRONOR.Foundation.Public.Journal.IJournalChronicleRegistry registry;
            PRIRONOR.Foundation.Public.Journal.IJournalChronicleService chronicle;
            // The chronicle entry is optional; learning still succeeds and returns true without
            // the journal service.
            if (PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetJournalChronicle(out registry) && registry.TryGet(out chronicle)) chronicle.Record(player.GetPlayerID(), "cronica_shout_learned", "cronica_shout_learned", runeStone.name);
            return true;
        }
    }

    // Descripciones de configuración que solo pueden editar los administradores.
    internal static class ToukiServerConfig
    {
        /// <summary>
        /// Marks the entry as admin-only for the configuration manager; range may be null for
        /// unbounded values.
        /// </summary>
        internal static ConfigDescription Admin(string description, AcceptableValueBase range = null)
        {
            return new ConfigDescription(description, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }
    }
}
