/*
 * Builds the journal description for area spells: a usage line, then a spell-specific section
 * chosen by spell id from a table filled once in the static constructor, then mastery progress
 * and, below the top rank, a next-rank line. Describe packs the player, school rank, cast power
 * and one shared StringBuilder into a Page. Each table entry appends to that builder through Hit,
 * Damage and Note, in the order the entry calls them. Callers should check Contains first, because
 * Describe indexes the table directly.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Magic.Progression;
using PRIRONOR.Magic.Talents;
using PRIRONOR.Magic.Execution.SupportParity;
using UnityEngine;

namespace PRIRONOR.Magic.Kernel
{
    // Descripciones de diario para conjuros de área: uso, daño por golpe,
    // números de cada hechizo y progreso de maestría.
    internal static class AreaSpellJournalDetails
    {
        /// <summary>
        /// Keyed by spell id with ordinal comparison, so ids must match exactly, case included.
        /// Only the Add methods called from the static constructor fill it. Dictionary.Add throws
        /// on a repeated id, which would fail type initialization and make every use of this class
        /// throw.
        /// </summary>
        private static readonly Dictionary<string, Action<Page>> Spells =
            new Dictionary<string, Action<Page>>(StringComparer.Ordinal);

        /// <summary>
        /// Per-call bundle handed to each spell entry. Text is the builder that Describe turns into
        /// its result, so entries only append to it.
        /// </summary>
        private sealed class Page
        {
            internal readonly Player Player;
            internal readonly MagicSpellDefinition Spell;
            internal readonly int Rank;
            internal readonly float Power;
            internal readonly StringBuilder Text;

            internal Page(Player player, MagicSpellDefinition spell,
                int rank, float power, StringBuilder text)
            {
                Player = player;
                Spell = spell;
                Rank = rank;
                Power = power;
                Text = text;
            }

            /// <summary>
            /// Recomputed on every read from the current rank and the spell's required rank.
            /// Entries multiply their base values by it; for example, the first diluvio note value
            /// is 90 times this factor.
            /// </summary>
            internal float GrandScale =>
                MagicGrandSpellRules.DurationScale(Rank, Spell.RequiredRank);
        }

        /// <summary>
        /// Returns false for a null id instead of throwing. This makes it the guard to use before
        /// Describe, whose table lookup throws on an unknown or null id.
        /// </summary>
        internal static bool Contains(string spellId) => spellId != null && Spells.ContainsKey(spellId);

        internal static string Describe(Player player, MagicSpellDefinition spell, ActionUsage usage)
        {
            int rank = MagicProgressionRuntime.GetRank(player, spell.School);
            StringBuilder text = new StringBuilder(768);
            // Every entry and the mastery line begin their text with a newline, so each section
            // lands on its own line after this usage line.
            text.Append(Tr.Format("projectile_journal_usage", Tr.Get("magic_rank_" + rank),
                usage.ResourceCost, usage.CastSeconds, usage.CooldownSeconds));
            // Power is computed once here with the 1f argument and shared by every line of the
            // entry, so all scaled figures in one description use the same value. An id that is
            // not in Spells throws KeyNotFoundException here.
            Spells[spell.Id](new Page(player, spell, rank,
                ProjectileJournalDetails.CastPower(player, spell, rank, 1f), text));
            // A null player passes null custom data instead of being dereferenced.
            int uses = MagicSpellMasteryRules.Uses(player != null ? player.m_customData : null, spell.Id);
            int usesToMaster = MagicSpellMasteryRules.UsesToMaster(spell.RequiredRank);
            float mastery = MagicProgressionRuntime.GetSpellMastery(player, spell);
            // Uses are capped at the mastery target, so 140 uses against a target of 100 passes
            // 100. The percentages come from the multipliers: a power multiplier of 1.15 gives 15,
            // and a cost multiplier of 0.9 gives 10.
            text.Append('\n').Append(Tr.Format("fireball_journal_mastery",
                Math.Min(uses, usesToMaster), usesToMaster,
                (MagicSpellMasteryRules.PowerMultiplier(mastery) - 1f) * 100f,
                (1f - MagicSpellMasteryRules.CostMultiplier(mastery)) * 100f));
            // Rank 6 is treated as the last rank. Below it, the key for the next rank is built
            // from rank + 1, so rank 3 uses magic_rank_4.
            if (rank < 6) text.Append('\n').Append(Tr.Format("projectile_journal_next", Tr.Get("magic_rank_" + (rank + 1))));
            return text.ToString();
        }

        /// <summary>
        /// Appends one damage line under the given label. Each payload damage type is scaled by
        /// Power × share and nonpositive ones are dropped; push and stagger are appended unscaled.
        /// For example, Power 1.2, share 1/3 and Blunt 30 give 12 blunt. Entries that call this
        /// twice, such as gravedad_cero and cumulonimbus, get two separate lines.
        /// </summary>
        private static void Hit(Page page, SpellAreaPayload payload, string label = "area_journal_hit",
            float share = 1f)
        {
            page.Text.Append('\n').Append(Tr.Get(label));
            float power = page.Power * share;
            Damage(page.Text, "blunt", payload.Blunt * power);
            Damage(page.Text, "slash", payload.Slash * power);
            Damage(page.Text, "pierce", payload.Pierce * power);
            Damage(page.Text, "poison", payload.Poison * power);
            Damage(page.Text, "frost", payload.Frost * power);
            Damage(page.Text, "lightning", payload.Lightning * power);
            page.Text.Append(' ').Append(Tr.Format("area_journal_force", payload.Push,
                payload.Stagger));
        }

        /// <summary>
        /// Types with zero or negative damage are skipped entirely, so a payload carrying only
        /// frost yields a line with just frost and the force text.
        /// </summary>
        private static void Damage(StringBuilder text, string kind, float damage)
        {
            if (damage > 0f)
                text.Append(' ').Append(Tr.Format("projectile_journal_damage", damage,
                    Tr.Get("projectile_damage_" + kind)));
        }

        /// <summary>
        /// The key is derived from the spell id, so every registered id needs a matching area_note_
        /// key. The args reach Tr.Format in the order each lambda lists them, so reordering them in
        /// a lambda changes which number fills which slot.
        /// </summary>
        private static void Note(Page page, params object[] args)
        {
            page.Text.Append('\n').Append(Tr.Format("area_note_" + page.Spell.Id, args));
        }

        /// <summary>
        /// For example, a cosine of 0.5 gives acos 60°, so 120° is returned. Rafaga passes 0.5 and
        /// cascada passes 0.45.
        /// </summary>
        private static float ConeDegrees(float cos)
        {
            // apertura completa del cono dado el coseno de su media apertura
            return (float)(Math.Acos(cos) * 180.0 / Math.PI) * 2f;
        }

        /// <summary>
        /// Counts whole pulses in a span. A nonpositive interval yields 0 instead of dividing by
        /// zero, and the 1e-4 nudge keeps a quotient like 7.99999 from flooring to 7. For example,
        /// 4 seconds at 0.5 gives 8.
        /// </summary>
        private static int Pulses(float seconds, float interval)
        {
            return interval <= 0f ? 0 : (int)Math.Floor(seconds / interval + 1e-4);
        }

        /// <summary>
        /// Barrier value from a base life and weight, scaled by power and rank. Without a player,
        /// the max-health input is 0.
        /// </summary>
        private static float Shield(Page page, float life, float weight)
        {
            return SupportParityRules.ScaledBarrier(life, page.Power, weight, page.Rank,
                page.Player != null ? page.Player.GetMaxHealth() : 0f);
        }

        /// <summary>
        /// Passes a fixed rank's integer value into the same magic_rank_ key scheme that Describe
        /// uses.
        /// </summary>
        private static string Rank(MagicRank rank) => Tr.Get("magic_rank_" + (int)rank);

        private static void AddBarrier()
        {
            Spells.Add("piel_piedra", p =>
            {
                Note(p, BarrierSpellRules.StoneSkinCapacity(p.Rank, p.Power),
                    BarrierSpellRules.StoneSkinSeconds(p.Rank));
            });
            Spells.Add("escudo_menor", p =>
            {
                Note(p, Shield(p, 100f, .8f),
                    SupportStatusEffects.SpellDuration(p.Spell, SupportStatusKind.Shield),
                    Rank(MagicRank.Saint), 10f);
            });
            Spells.Add("barrera_flechas", p =>
            {
                Note(p, Shield(p, 200f, .8f),
                    SupportStatusEffects.SpellDuration(p.Spell,
                        SupportStatusKind.ArrowBarrier));
            });
            Spells.Add("barrera_reflectante", p =>
            {
                Note(p, Shield(p, 600f, 1.2f), SupportStatusEffects.SpellDuration(p.Spell,
                    SupportStatusKind.ReflectiveBarrier), 30.000002f);
            });
            Spells.Add("escudo_grupo", p =>
            {
                Note(p, Shield(p, 150f, .6f), 8f,
                    SupportStatusEffects.SpellDuration(p.Spell, SupportStatusKind.Shield));
            });
            Spells.Add("barrera_sagrada", p =>
            {
                Note(p, Shield(p, 400f, 1f), 6f,
                    SupportStatusEffects.SpellDuration(p.Spell,
                        SupportStatusKind.SacredBarrier));
            });
            Spells.Add("fortaleza_divina", p =>
            {
                Note(p, Shield(p, 1500f, 2f), 10f,
                    SupportStatusEffects.SpellDuration(p.Spell, SupportStatusKind.Fortress));
            });
            Spells.Add("cupula_inviolable", p =>
            {
                // Falls back to 10 and 120 when the definition leaves radius or duration at zero
                // or below.
                Note(p, p.Spell.Radius > 0f ? p.Spell.Radius : 10f,
                    p.Spell.Duration > 0f ? p.Spell.Duration : 120f);
            });
            Spells.Add("sello", p =>
            {
                // Seal time is given at charge 1 and at the rank's maximum charge, which brackets
                // what a charged cast can reach.
                Note(p, 25f, SupportParityRules.SealSeconds(1f, p.Rank),
                    SupportParityRules.SealSeconds(MagicChargeRules.MaxCharge(p.Rank), p.Rank));
            });
            Spells.Add("perturbar_magia", p =>
            {
                // The second value is 60% of the same radius.
                Note(p, BarrierSpellRules.DisruptionRadius(p.Rank),
                    BarrierSpellRules.DisruptionRadius(p.Rank) * .6f, 100f,
                    BarrierSpellRules.DisruptionShieldSeconds(p.Rank));
            });
        }

        private static void AddGravity()
        {
            Spells.Add("atraer", p =>
            {
                Note(p, 25f, 1.5f, 120f * p.Power, 3f);
            });
            Spells.Add("presion_gravitatoria", p =>
            {
                Hit(p, GravitySpellRules.Pressure);
                Note(p, 6f, Slow(0.7f, p.Rank, 3));
            });
            Spells.Add("pozo_gravitatorio", p =>
            {
                Hit(p, GravitySpellRules.Well, "area_journal_pulse");
                // Base well time from the rank, multiplied by the caster's gravity-school talent
                // duration factor.
                float seconds = WorldParityRules.WellSeconds(p.Rank)
                    * MagicTalentProvider.Instance.For(p.Player,
                        (int)MagicSchool.Gravity).Duration;
                Note(p, seconds, MagicPeriodicRules.Interval(p.Spell.Id),
                    8f, 45f * p.Power, Slow(0.5f, p.Rank, 4));
            });
            Spells.Add("peso_cielo", p =>
            {
                // Flying and grounded targets get separate blunt lines, built directly with
                // Damage. Unlike Hit, this adds no push or stagger text.
                p.Text.Append('\n').Append(Tr.Get("area_journal_flying"));
                Damage(p.Text, "blunt", WorldParityRules.SkyDamage(true) * p.Power);
                p.Text.Append('\n').Append(Tr.Get("area_journal_ground"));
                Damage(p.Text, "blunt", WorldParityRules.SkyDamage(false) * p.Power);
                Note(p, 12f, 200f, 5f, Slow(0.9f, p.Rank, 5), 30f, 2f,
                    Slow(0.6f, p.Rank, 5));
            });
            Spells.Add("gravedad_cero", p =>
            {
                // Fall share at the 3 and 14 ends of the channel. The same two values go to
                // ZeroGravityRadius and to the note, so both damage lines and both radii describe
                // the same two extremes.
                float min = WorldParityRules.ZeroGravityFallShare(3f);
                float max = WorldParityRules.ZeroGravityFallShare(14f);
                Hit(p, GravitySpellRules.ZeroFall, "area_journal_min_channel", min);
                Hit(p, GravitySpellRules.ZeroFall, "area_journal_max_channel", max);
                Note(p, WorldParityRules.ZeroGravityRadius(3f),
                    WorldParityRules.ZeroGravityRadius(14f), 3f, 14f);
            });
            Spells.Add("aligerar", p =>
            {
                Note(p, GravitySpellRules.LightSeconds(p.Rank));
            });
            Spells.Add("salto_enjambre", p =>
            {
                Note(p, 15f, 0.55f);
            });
            Spells.Add("repulsion", p =>
            {
                Note(p, PerceptionRepulsionRules.RepulsionRadius(p.Rank));
            });
            Spells.Add("levitar", p =>
            {
                Note(p, WorldParityRules.LevitationSpeed(p.Power, false),
                    WorldParityRules.LevitationSpeed(p.Power, true),
                    WorldParityRules.LevitationCost(1f, false, 1f),
                    WorldParityRules.LevitationCost(1f, true, 1f));
            });
            Spells.Add("presa_gravitatoria", p =>
            {
                Note(p, 35f, 12f, GravityGraspRules.Range(p.Rank),
                    GravityGraspRules.Speed(p.Rank), GravityGraspRules.Height(p.Rank));
            });
            Spells.Add("mover_objeto", p =>
            {
                Note(p, 10f, ObjectHandlingRules.MassBudget(p.Rank), 20f);
            });
        }

        /// <summary>
        /// Converts the slow to a percentage, so a returned 0.35 gives 35.
        /// </summary>
        private static float Slow(float fraction, int rank, int requiredRank)
        {
            return WorldParityRules.GravitySlow(fraction, rank, requiredRank, false) * 100f;
        }

        private static void AddEarth()
        {
            Spells.Add("pantano", p =>
            {
                Note(p, 5f, 25f, 12f, 1f, 60.000004f);
            });
            Spells.Add("barro_profundo", p =>
            {
                Hit(p, EarthSpellRules.ToxicPoison, "area_journal_pulse");
                Note(p, 8f, 25f, 18f, 1f, 60.000004f, 3);
            });
            Spells.Add("muro_tierra", p =>
            {
                Note(p, 3, 3.46f, EarthSpellRules.Floors(p.Rank, false));
            });
            Spells.Add("fortaleza_tierra", p =>
            {
                Note(p, 6, 5f, EarthSpellRules.Floors(p.Rank, true));
            });
            Spells.Add("esculpir", p =>
            {
                Note(p, 8f);
            });
            Spells.Add("terremoto", p =>
            {
                // Each wave line shows a third of the quake payload times power.
                Hit(p, EarthSpellRules.Quake, "area_journal_wave", 1f / 3f);
                Note(p, 3, 0.5f, 5f, 15f, 90f, 3, 15f);
            });
            Spells.Add("fosa_lanzas", p =>
            {
                Hit(p, EarthSpellRules.PitStrike);
                Note(p, 8f, 1.5f, 1.6f, 4.8f);
            });
        }

        /// <summary>
        /// Fills Spells once before first use. The call order does not affect lookup, but an id
        /// added twice throws here.
        /// </summary>
        static AreaSpellJournalDetails()
        {
            AddEarth();
            AddGravity();
            AddWind();
            AddWater();
            AddBarrier();
        }

        private static void AddWind()
        {
            Spells.Add("rafaga", p =>
            {
                Hit(p, WindSpellRules.Gust);
                Note(p, 7f, ConeDegrees(0.5f), 9f, 13f);
            });
            Spells.Add("lanza_viento", p =>
            {
                Hit(p, WindSpellRules.Blade);
                Note(p, 15f, 1.2f);
            });
            Spells.Add("paso_viento", p =>
            {
                Note(p, MagicTalentEffects.DurationSeconds(p.Player, p.Spell, 10f));
            });
            Spells.Add("paso_atras", p =>
            {
                Hit(p, WindSpellRules.StepBack);
                Note(p, 3f, 1.5f, 34f, 8f);
            });
            Spells.Add("electric", p =>
            {
                Hit(p, WindSpellRules.Electric);
                // Chain scales for hops 0 to 2 are passed as percentages, so 0.75 gives 75.
                Note(p, 30f, 3f, WindSpellRules.ElectricChainHops,
                    WindSpellRules.ElectricChainScale(0) * 100f,
                    WindSpellRules.ElectricChainScale(1) * 100f,
                    WindSpellRules.ElectricChainScale(2) * 100f,
                    8f, 2.5f, 2f, 2f);
            });
            Spells.Add("relampago", p =>
            {
                Hit(p, WindSpellRules.Thunder);
                Note(p, 60f, 2.5f, 2,
                    WorldParityRules.ThunderChainScale(0) * 100f,
                    WorldParityRules.ThunderChainScale(1) * 100f,
                    8f, 1.5f);
            });
            Spells.Add("tornado", p =>
            {
                Hit(p, WindSpellRules.Tornado);
                Note(p, WindSpellRules.TornadoPulses, 0.5f, 8f, 6f, 1.5f, 25f);
            });
            Spells.Add("cortina_viento", p =>
            {
                Note(p, 10f, 4f, 30f, 3.5f, 1.2f);
            });
            Spells.Add("despejar_cielo", p =>
            {
                Note(p, 180f * p.GrandScale);
            });
            Spells.Add("tormenta_electrica", p =>
            {
                Hit(p, WindSpellRules.Storm);
                // Pulse count comes from 4 × GrandScale at 0.5 intervals. At a scale of 1.5, that
                // is Pulses(6, 0.5) = 12.
                Note(p, Pulses(4f * p.GrandScale, 0.5f),
                    0.5f, 20f, 4f, 30f * p.GrandScale);
            });
            Spells.Add("huracan", p =>
            {
                Hit(p, WindSpellRules.Hurricane);
                Note(p, 20f * p.GrandScale, 1f, 18f, 400f, 5f);
            });
        }

        private static void AddWater()
        {
            Spells.Add("cascada", p =>
            {
                Hit(p, WaterSpellRules.Breath);
                Note(p, 9f, ConeDegrees(0.45f));
            });
            Spells.Add("nova_hielo", p =>
            {
                Hit(p, WaterSpellRules.Nova);
                Note(p, 7f);
            });
            Spells.Add("cortina_vapor", p =>
            {
                Note(p, 12f, 20f);
            });
            Spells.Add("diluvio", p =>
            {
                Note(p, 90f * p.GrandScale, 25f, 2f, 30.000002f);
            });
            Spells.Add("ventisca", p =>
            {
                p.Text.Append('\n').Append(Tr.Get("area_journal_pulse"));
                // Frost pulse computed inline as a tenth of MagicPowerRules.Base(3) times cast
                // power, with no force text.
                Damage(p.Text, "frost", MagicPowerRules.Base(3) * 0.1f * p.Power);
                Note(p, 60f * p.GrandScale, 20f, 2f);
            });
            Spells.Add("cumulonimbus", p =>
            {
                Hit(p, WaterSpellRules.CloudHeavy, "area_journal_heavy");
                Hit(p, WaterSpellRules.CloudLight, "area_journal_light");
                // Bolt count depends on both rank and GrandScale. The heavy and light hits above
                // it are separate lines.
                Note(p, WaterSpellRules.CloudBolts(p.Rank, p.GrandScale),
                    45f * p.GrandScale, 22f, 35f, 2f);
            });
            Spells.Add("cero_absoluto", p =>
            {
                p.Text.Append('\n').Append(Tr.Get("area_journal_hit"));
                // Frost damage comes from IceImpactRules using cast power, and no force text is
                // added.
                Damage(p.Text, "frost", IceImpactRules.Damage(p.Power));
                Note(p, 15f, 2.5f, 30f, 15f);
            });
        }
    }
}
