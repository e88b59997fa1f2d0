/*
 * Defines the fixed set of tactical arts and registers their status effects with Jotunn. Each art
 * ties a weapon skill to a rank threshold, stamina cost, cooldown, duration and a self-effect
 * type. An ordinal dictionary built from All serves lookups by id. Register creates one
 * self-effect per art, named by the art id, plus the target-side debuffs whose names the
 * preparations hash into hits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PRIRONOR.Weapons.Utilities;

namespace PRIRONOR.Weapons.Tactical
{
    internal sealed class TacticalArt
    {
        internal readonly string Id;
        internal readonly string Loadout;
        internal readonly Skills.SkillType Skill;
        internal readonly int Rank;
        internal readonly float Cost;
        internal readonly float Cooldown;
        internal readonly float Duration;
        internal readonly Type Effect;
        /// <summary>
        /// Recomputed from Id on each read. RegisterEffect gives the matching status effect that
        /// same id as its name.
        /// </summary>
        internal int Hash { get { return Id.GetStableHashCode(); } }

        internal TacticalArt(string id, string loadout, Skills.SkillType skill, int rank, float cost,
            float cooldown, float duration, Type effect)
        {
            // A non-positive rank or a window rejected by ValidWindow throws while the static
            // array is being built. For example, duration 6 with cooldown 6 fails, because the
            // cooldown must exceed the duration.
            if (!TacticalArtRules.ValidWindow(duration, cooldown, cost) || rank <= 0)
                throw new ArgumentException("Invalid tactical art window.");
            Id = id; Loadout = loadout; Skill = skill; Rank = rank;
            Cost = cost; Cooldown = cooldown; Duration = duration; Effect = effect;
        }
    }

    internal static class TacticalArtCatalog
    {
        /// <summary>
        /// The runtime walks this array in Execute, Cancel and OnBlock. The crossbow rank of 20 is
        /// compared against the skill factor scaled to 0–100. The other ranks are compared against
        /// progress or mastery ranks.
        /// </summary>
        internal static readonly TacticalArt[] All = new TacticalArt[]
        {
            new TacticalArt("sword_interdict", "weapon.swords", Skills.SkillType.Swords, 4, 18f, 22f, 6f, typeof(InterdictPreparation)),
            new TacticalArt("axe_breach", "weapon.axes", Skills.SkillType.Axes, 4, 22f, 24f, 6f, typeof(BreachPreparation)),
            new TacticalArt("knife_feather", "weapon.knives", Skills.SkillType.Knives, 2, 12f, 30f, 15f, typeof(FeatherFeintEffect)),
            new TacticalArt("spear_pin", "weapon.spears", Skills.SkillType.Spears, 2, 18f, 18f, 6f, typeof(HuntingPinPreparation)),
            new TacticalArt("polearm_trip", "weapon.polearms", Skills.SkillType.Polearms, 3, 20f, 22f, 6f, typeof(TripPreparation)),
            new TacticalArt("crossbow_anchor", "weapon.crossbows", Skills.SkillType.Crossbows, 20, 24f, 26f, 8f, typeof(AnchoredShotPreparation)),
            new TacticalArt("fist_rhythm", "weapon.fists", Skills.SkillType.Unarmed, 2, 8f, 20f, 6f, typeof(FistRhythmEffect))
        };
        /// <summary>
        /// Declared after All because static initializers run in textual order, so Build sees the
        /// filled array. A duplicate id would make Add throw.
        /// </summary>
        private static readonly Dictionary<string, TacticalArt> Index = Build();

        private static Dictionary<string, TacticalArt> Build()
        {
            Dictionary<string, TacticalArt> result = new Dictionary<string, TacticalArt>(StringComparer.Ordinal);
            for (int i = 0; i < All.Length; i++) result.Add(All[i].Id, All[i]);
            return result;
        }

        internal static TacticalArt Find(string id)
        {
            TacticalArt art;
            // A null id returns null instead of reaching TryGetValue, which throws on a null key.
            return id != null && Index.TryGetValue(id, out art) ? art : null;
        }

        internal static void Register()
        {
            for (int i = 0; i < All.Length; i++)
            {
                TacticalArt art = All[i];
                // The cast needs every Effect type to derive from TacticalSelfEffect. Skill is
                // copied so the effect's Compatible check knows which weapon it serves.
                TacticalSelfEffect effect = (TacticalSelfEffect)ScriptableObject.CreateInstance(art.Effect);
                effect.Skill = art.Skill;
                RegisterEffect(effect, art.Id, art.Duration, art.Id);
            }
            // These target debuffs use the same strings the preparations hash into
            // m_statusEffectHash. The last argument is only the icon id passed to SetIcon.
            RegisterEffect(ScriptableObject.CreateInstance<InterdictedEffect>(), "PRIRONOR.Weapons.Interdicted", 4f, "sword_interdict");
            RegisterEffect(ScriptableObject.CreateInstance<BreachedEffect>(), "PRIRONOR.Weapons.Breached", 4f, "axe_breach");
            RegisterEffect(ScriptableObject.CreateInstance<HuntingPinEffect>(), "PRIRONOR.Weapons.HuntingPin", 3f, "spear_pin");
            RegisterEffect(ScriptableObject.CreateInstance<TrippedEffect>(), "PRIRONOR.Weapons.Tripped", 2f, "polearm_trip");
            RegisterEffect(ScriptableObject.CreateInstance<Clubs.ClubShatteredEffect>(), "PRIRONOR.Weapons.Shattered", 6f, "arma_club_crush");
            RegisterEffect(ScriptableObject.CreateInstance<Clubs.ClubDazedEffect>(), "PRIRONOR.Weapons.Dazed", 4f, "club_bell");
        }

        private static void RegisterEffect(StatusEffect effect, string id, float duration, string icon)
        {
            // Naming the effect with the id makes the art's Hash refer to this effect.
            effect.name = id;
            // For example "PRIRONOR.Weapons.Breached" gives key "prironor_weapons_breached" and
            // name token "$mtsword_prironor_weapons_breached_name".
            string key = id.Replace('.', '_').ToLowerInvariant();
            effect.m_name = "$mtsword_" + key + "_name";
            effect.m_tooltip = "$mtsword_" + key + "_description";
            // For self-effects this is the catalog duration, such as 15 seconds for knife_feather.
            // Execute later passes every art except the feather effect through
            // WeaponTalents.StatusDuration.
            effect.m_ttl = duration;
            UtilityStatusRegistration.SetIcon(effect, icon);
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(effect, false));
        }
    }
}
