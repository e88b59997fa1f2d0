/*
 * Defines the fixed table of mastery weapon arts and the status effect behind the axe fury art.
 * Each entry in All is built through Art, which fills the long WeaponArtDefinition constructor
 * from a short argument list. Combine then appends the club thunder catalog after these entries.
 * Find resolves an id against the combined table. MasteryFuryEffect ties its lifetime to an aura
 * message keyed by the AxeFury id and raises the damage its owner takes.
 */
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.WeaponArts;

namespace PRIRONOR.Weapons.MasteryArts
{
    internal static class MasteryArtCatalog
    {
        /// <summary>
        /// These ids are the WeaponArtDefinition ids that Find matches. MasteryFuryEffect uses
        /// AxeFury as the key of its aura messages.
        /// </summary>
        internal const string KnifeDeadlyRhythm = "knife_deadly_rhythm";
        internal const string SpearWall = "spear_wall";
        internal const string SpearTide = "spear_tide";
        internal const string SpearHorizon = "spear_horizon";
        internal const string PolearmContain = "polearm_contain";
        internal const string PolearmUndertow = "polearm_undertow";
        internal const string PolearmEye = "polearm_eye";
        internal const string AxeSplitter = "axe_splitter";
        internal const string AxeBloodChain = "axe_bloodchain";
        internal const string AxeFury = "axe_fury";
        internal const string KnifeShadowStep = "knife_shadowstep";
        internal const string KnifeVenom = "knife_venom";
        internal const string BowSnare = "bow_snare";
        internal const string BowHunter = "bow_hunter";
        internal const string BowStorm = "bow_storm";
        internal const string ClubBell = "club_bell";
        internal const string SwordMirror = "sword_mirror";
        internal const string SwordDust = "sword_dust";
        /// <summary>
        /// Tint colours for the entries below. They must stay declared above All, because static
        /// initializers run in text order; a colour moved below All would still hold its default
        /// value when the table is built.
        /// </summary>
        private static readonly UnityEngine.Color Water = new UnityEngine.Color(0.35f, 0.7f, 1f);
        private static readonly UnityEngine.Color DeepWater = new UnityEngine.Color(0.2f, 0.5f, 0.95f);
        private static readonly UnityEngine.Color North = new UnityEngine.Color(0.7f, 0.85f, 0.4f);
        private static readonly UnityEngine.Color Blood = new UnityEngine.Color(0.95f, 0.2f, 0.15f);
        private static readonly UnityEngine.Color Shadow = new UnityEngine.Color(0.65f, 0.4f, 1f);
        private static readonly UnityEngine.Color Hunt = new UnityEngine.Color(0.95f, 0.8f, 0.35f);
        private static readonly UnityEngine.Color Stone = new UnityEngine.Color(0.85f, 0.7f, 0.5f);

        /// <summary>
        /// Positional arguments follow Art's order: rank, stamina, cooldown, damage, range, width,
        /// push, stagger, colour and form, then the optional pulses, instant and duration. For
        /// example, PolearmEye passes 12 pulses with a 6 second duration, and AxeBloodChain passes
        /// pulses 1, instant true and duration 6f positionally.
        /// </summary>
        internal static readonly WeaponArtDefinition[] All = Combine(
            new WeaponArtDefinition[]
        {
            Art(SpearTide, Skills.SkillType.Spears, WeaponMasteryKind.Spears, 6, 25f, 14f, 1.6f, 8f, 0.8f, 20f, 2f, DeepWater, new SpearTideForm(), duration: 2.5f),
            Art(SpearHorizon, Skills.SkillType.Spears, WeaponMasteryKind.Spears, 7, 45f, 40f, 2.6f, 18f, 1f, 25f, 3f, Water, new SpearHorizonForm(), duration: 3f),
            Art(PolearmContain, Skills.SkillType.Polearms, WeaponMasteryKind.Polearms, 5, 30f, 18f, 0.35f, 3.5f, 0f, 45f, 1.5f, Water, new ContainForm(), 5),
            Art(PolearmUndertow, Skills.SkillType.Polearms, WeaponMasteryKind.Polearms, 6, 35f, 22f, 1.1f, 4.5f, 180f, 10f, 5f, DeepWater, new UndertowForm(), instant: false),
            Art(PolearmEye, Skills.SkillType.Polearms, WeaponMasteryKind.Polearms, 7, 50f, 45f, 0.5f, 5f, 0f, 5f, 1f, Water, new EyeOfStormForm(), 12, duration: 6f),
            Art(AxeSplitter, Skills.SkillType.Axes, WeaponMasteryKind.Axes, 5, 28f, 16f, 1.75f, 3.8f, 75f, 18f, 3.5f, Stone, new SplitterForm(), instant: false, duration: 3f),
            Art(AxeBloodChain, Skills.SkillType.Axes, WeaponMasteryKind.Axes, 6, 35f, 30f, 0.55f, 7f, 0f, 0f, 0f, Blood, new WindowForm(MasteryWindow.BloodChain), 1, true, 6f),
            Art(AxeFury, Skills.SkillType.Axes, WeaponMasteryKind.Axes, 7, 40f, 60f, 0f, 0f, 0f, 0f, 0f, Blood, new WindowForm(MasteryWindow.Fury), 1, true, 8f),
            Art(KnifeDeadlyRhythm, Skills.SkillType.Knives, WeaponMasteryKind.Knives, 3, 25f, 45f, 0f, 0f, 0f, 0f, 0f, Shadow, new Knives.KnifeCriticalForm(), 1, true, 20f, -1, WeaponArtEquipment.AnyWeapon, WeaponArtRecovery.CoverEffectWindow),
            Art(KnifeShadowStep, Skills.SkillType.Knives, WeaponMasteryKind.Knives, 4, 15f, 25f, 2f, 0f, 0f, 0f, 0f, Shadow, new WindowForm(MasteryWindow.ShadowStep), 1, true, 20f, usageDuration: WeaponArtUsageDuration.TalentScaled),
            Art(KnifeVenom, Skills.SkillType.Knives, WeaponMasteryKind.Knives, 5, 20f, 12f, 0.6f, 3f, 70f, 2f, 0.5f, North, new VenomForm(), instant: false),
            Art(ClubBell, Skills.SkillType.Clubs, WeaponMasteryKind.Clubs, 6, 40f, 30f, 0.8f, 10f, 0f, 20f, 6f, Stone, new IronBellForm(), strikeCharge: WeaponArtStrikeCharge.FullStaminaWithCooldown),
            Art(SwordMirror, Skills.SkillType.Swords, WeaponMasteryKind.Spears, 5, 25f, 30f, 0.5f, 0f, 0f, 0f, 0f, DeepWater, new WindowForm(MasteryWindow.Mirror), style: 1, duration: 3f),
            Art(SwordDust, Skills.SkillType.Swords, WeaponMasteryKind.Spears, 4, 15f, 14f, 0.1f, 4f, 70f, 5f, 3f, Stone, new DustForm(), duration: 4f, style: 2)
        });

        /// <summary>
        /// Builds a new array with the given entries first and the thunder entries after them. With
        /// n entries here and m thunder entries, All has n + m slots and thunder art k sits at
        /// index n + k.
        /// </summary>
        private static WeaponArtDefinition[] Combine(WeaponArtDefinition[] original)
        {
            WeaponArtDefinition[] thunder = Clubs.Thunder.ClubThunderCatalog.All;
            var all = new WeaponArtDefinition[original.Length + thunder.Length];
            System.Array.Copy(original, all, original.Length);
            System.Array.Copy(thunder, 0, all, original.Length, thunder.Length);
            return all;
        }

        /// <summary>
        /// Scans the table linearly with ordinal string equality. A null, empty or unknown id
        /// yields null. If two entries shared an id, the earlier one would win, so these entries
        /// take precedence over the thunder ones.
        /// </summary>
        internal static WeaponArtDefinition Find(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            for (int i = 0; i < All.Length; i++)
            {
                if (All[i].Id == id)
                {
                    return All[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Fixes the arguments every mastery art shares: the id is repeated as the second argument,
        /// and false and 0 fill their constructor slots. The defaults give one instant pulse, no
        /// duration, style -1, the matching skill weapon, a modified cooldown, strike charge split
        /// across pulses and a fixed usage duration.
        /// </summary>
        private static WeaponArtDefinition Art(string id, Skills.SkillType skill,
            WeaponMasteryKind mastery, int rank, float stamina, float cooldown,
            float damage, float range, float width, float push, float stagger,
            UnityEngine.Color color, WeaponArtForm form, int pulses = 1, bool instant = true,
            float duration = 0f, int style = -1,
            WeaponArtEquipment equipment = WeaponArtEquipment.MatchingSkill,
            WeaponArtRecovery recovery = WeaponArtRecovery.ModifiedCooldown,
            WeaponArtStrikeCharge strikeCharge = WeaponArtStrikeCharge.SplitAcrossPulses,
            WeaponArtUsageDuration usageDuration = WeaponArtUsageDuration.Fixed)
        {
            return new WeaponArtDefinition(id, id, skill, mastery, rank, stamina,
                cooldown, damage, range, width, push, stagger, color, form, pulses, instant,
                false, duration, style, equipment, recovery, 0, strikeCharge, usageDuration);
        }
    }

    /// <summary>
    /// Status effect for the AxeFury art. Only the owning client sends aura messages or changes
    /// incoming damage, so copies of the effect on other clients do neither.
    /// </summary>
    internal sealed class MasteryFuryEffect : global::StatusEffect
    {
        internal const string EffectName = "PRIRONOR.Weapons.BlackForestFury";
        /// <summary>
        /// Hash computed from EffectName with GetStableHashCode; it lets code refer to this effect
        /// by number.
        /// </summary>
        internal static readonly int Hash = global::StringExtensionMethods.GetStableHashCode(EffectName);

        public override void Setup(global::Character character)
        {
            base.Setup(character);
            if (character.IsOwner())
            {
                // Sends the AxeFury aura with m_ttl as its length. Stop later sends 0 for the same
                // id.
                Utilities.MartialAuraRpc.Send(character, MasteryArtCatalog.AxeFury, m_ttl);
            }
        }
        public override void Stop()
        {
            if (m_character != null && m_character.IsOwner())
            {
                Utilities.MartialAuraRpc.Send(m_character, MasteryArtCatalog.AxeFury, 0f);
            }
            base.Stop();
        }

        public override void OnDamaged(global::HitData hit, global::Character attacker)
        {
            if (m_character == null || !m_character.IsOwner() || hit == null)
            {
                return;
            }
            // Scales the incoming hit's damage by 1.15, so a 100 damage hit lands as 115 while the
            // effect lasts.
            hit.m_damage.Modify(1.15f);
        }
    }
}
