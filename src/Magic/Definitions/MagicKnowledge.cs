/*
 * Holds immutable spell definitions and records which spells a character has learned in a
 * string-keyed data dictionary. The constructor turns null strings into empty ones and derives
 * several stored values instead of copying them: the icon id, the learned-flag key, the learning
 * source, mana cost, cooldown, role and sustained state. MagicSpellKnowledgeRules reads and writes
 * the marker "1" under each definition's LearnedKey. A spell counts as known only if that exact
 * entry is present.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Magic.Definitions
{
    /// <summary>
    /// Every property is set once in the constructor. Role, IsSupport and Sustained are reconciled
    /// with their related flags there, so callers can test either form and get the same answer.
    /// </summary>
    public sealed class MagicSpellDefinition
    {
        public string Id { get; }
        public string DisplayNameKey { get; }
        public string DescriptionKey { get; }
        public string IconAssetId { get; }
        public string LearnedKey { get; }
        public MagicSchool School { get; }
        public MagicLearningSource LearningSource { get; }
        public MagicSchool? SecondarySchool { get; }
        public MagicRank RequiredRank { get; }
        public SpellRole Role { get; }
        public SpellCastType CastType { get; }
        public SpellActionKind ActionKind { get; }
        public float ManaCost { get; }
        public float Cooldown { get; }
        public float CastTime { get; }
        public float BaseDamage { get; }
        public float Blunt { get; }
        public float Slash { get; }
        public float Pierce { get; }
        public float Fire { get; }
        public float Frost { get; }
        public float Lightning { get; }
        public float Poison { get; }
        public float Spirit { get; }
        public float Range { get; }
        public float Radius { get; }
        public bool RadiusOnSelf { get; }
        public float PushForce { get; }
        public float StaggerMultiplier { get; }
        public float Duration { get; }
        public bool IsDestructive { get; }
        public bool IsSupport { get; }
        public bool IsChargeable { get; }
        public bool Sustained { get; }

        public MagicSpellDefinition(string id, string displayNameKey, string descriptionKey, string iconAssetId,
            MagicSchool school, MagicRank requiredRank, SpellCastType castType, float manaCost, float cooldown,
            float castTime = 0f, float baseDamage = 0f, float blunt = 0f, float slash = 0f, float pierce = 0f,
            float fire = 0f, float frost = 0f, float lightning = 0f, float poison = 0f, float spirit = 0f,
            float range = 25f, float radius = 0f, float pushForce = 0f, float staggerMultiplier = 1f, float duration = 0f,
            bool isDestructive = false, bool isSupport = false, bool sustained = false, MagicSchool? secondarySchool = null,
            SpellRole role = SpellRole.Offensive, SpellActionKind actionKind = SpellActionKind.Projectile,
            bool isChargeable = true, bool radiusOnSelf = false, MagicLearningSource? learningSource = null)
        {
            Id = id ?? string.Empty;
            DisplayNameKey = displayNameKey ?? string.Empty;
            DescriptionKey = descriptionKey ?? string.Empty;
            // The fallback appends the raw id argument rather than the normalized Id. For id "x"
            // with no icon, the icon id becomes "hechizo_x".
            IconAssetId = string.IsNullOrEmpty(iconAssetId) ? "hechizo_" + id : iconAssetId;
            // Knows and Learn use this key, so changing its prefix makes learned entries that were
            // saved earlier unreadable.
            LearnedKey = "PRIRONOR.Magic.v2.Learned." + Id; School = school;
            // An explicit learning source wins. Otherwise it is derived from the normalized Id and
            // the school.
            LearningSource = learningSource ?? MagicLearningRules.SourceFor(Id, school);
            SecondarySchool = secondarySchool; RequiredRank = requiredRank;
            // Passing isSupport forces the Support role whatever role was given. Together with
            // IsSupport below, this keeps the two in agreement in both directions.
            Role = isSupport ? SpellRole.Support : role; CastType = castType;
            // The stored mana cost and cooldown are the results of MagicGrandSpellRules applied to
            // the arguments, so they can differ from the values passed in.
            ActionKind = actionKind; ManaCost = MagicGrandSpellRules.ManaCost(Id, requiredRank, manaCost);
            Cooldown = MagicGrandSpellRules.Cooldown(Id, cooldown);
            CastTime = castTime; BaseDamage = baseDamage; Blunt = blunt; Slash = slash; Pierce = pierce;
            Fire = fire; Frost = frost; Lightning = lightning; Poison = poison; Spirit = spirit;
            Range = range; Radius = radius; RadiusOnSelf = radiusOnSelf; PushForce = pushForce;
            StaggerMultiplier = staggerMultiplier; Duration = duration; IsDestructive = isDestructive;
            IsSupport = isSupport || role == SpellRole.Support;
            // A Sustained cast type makes the spell sustained even when the sustained flag is
            // false.
            IsChargeable = isChargeable; Sustained = sustained || castType == SpellCastType.Sustained;
        }
    }

    public static class MagicSpellKnowledgeRules
    {
        public static bool Knows(IDictionary<string, string> characterData, MagicSpellDefinition spell)
        {
            // Any value other than exactly "1" counts as not learned, including "true" or " 1".
            return characterData != null && spell != null && characterData.TryGetValue(spell.LearnedKey, out string value) && value == "1";
        }

        public static bool Learn(IDictionary<string, string> characterData, MagicSpellDefinition spell)
        {
            // The result is false when the spell was already known, so a true result marks the
            // first time it was learned.
            if (characterData == null || spell == null || Knows(characterData, spell)) { return false; }
            characterData[spell.LearnedKey] = "1"; return true;
        }
    }
}
