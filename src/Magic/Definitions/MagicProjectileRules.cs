/*
 * Decides how thrown spells are channeled and how they fly. Spells listed with a gravity value
 * must channel for at least MinimumChannel seconds, and their speed and drop change with the
 * charge heat from MagicChargeRules. HasMinimumChannel also covers grand, weather and other
 * channeled projectiles, and ReleasedEarly builds on it to detect a release before the required
 * time.
 */
using System;
using System.Collections.Generic;
namespace PRIRONOR.Magic.Definitions
{
    public static class MagicProjectileRules
    {
        public const float MinimumChannel = .5f;
        /// <summary>
        /// Base downward acceleration per spell; being listed here also makes a spell require a
        /// channel.
        /// </summary>
        static readonly Dictionary<string,float> GravityBySpell = new Dictionary<string,float>(StringComparer.Ordinal)
        { { "bola_fuego",3f },{ "lluvia_brasas",3f },{ "bala_agua",6f },{ "lanza_hielo",6f },
          { "bala_piedra",9.81f },{ "lanzas_tierra",8f },{ "siembra_putrida",7f },{ "bilis_corrosiva",7f } };
        public static SpellCastType EffectiveCastType(MagicSpellDefinition spell)
        { return RequiresChannel(spell) || "destello"==spell.Id ? SpellCastType.Channeled : spell.CastType; }
        public static bool RequiresChannel(MagicSpellDefinition spell) { return null!=spell && GravityBySpell.ContainsKey(spell.Id); }
        /// <summary>
        /// Listed spells channel for at least .5 s, so a recite of .3 becomes .5 while a recite of
        /// 2 stays 2.
        /// </summary>
        public static float ChannelDuration(MagicSpellDefinition spell, float recite) { return RequiresChannel(spell)?Math.Max(MinimumChannel,recite):recite; }
        /// <summary>
        /// The two excluded ids never enforce a minimum channel, even when another condition would
        /// apply.
        /// </summary>
        public static bool HasMinimumChannel(MagicSpellDefinition spell)
        { return null != spell && "canon_piedra" != spell.Id && "cero_absoluto" != spell.Id && (RequiresChannel(spell) || MagicGrandSpellRules.MustFinishChannel(spell) || SpellActionKind.Projectile == spell.ActionKind && SpellCastType.Channeled == spell.CastType); }
        public static bool ReleasedEarly(MagicSpellDefinition spell, bool held, float elapsed, float required)
        { return HasMinimumChannel(spell) && !held && elapsed < required; }
        /// <summary>
        /// At heat 0 a projectile moves at .75× base speed, and each unit of heat adds another
        /// .75×; a negative base speed becomes 0.
        /// </summary>
        public static float Speed(float baseSpeed, float charge, int rank) { return Math.Max(0f, baseSpeed) * (.75f + .75f * Heat(charge,rank)); }
        public static float Gravity(MagicSpellDefinition spell, float charge, int rank)
        {
            float value;
            // Heat lowers gravity: at heat 1 a gravity of 6 becomes 6 × .45 = 2.7, and unlisted
            // spells get 0.
            return null != spell && GravityBySpell.TryGetValue(spell.Id,out value) ? value*(1f-.55f*Heat(charge,rank)) : 0f;
        }
        /// <summary>
        /// Non-finite charge counts as zero heat instead of being passed to MagicChargeRules.
        /// </summary>
        static float Heat(float charge, int rank)
        { return float.IsNaN(charge) || float.IsInfinity(charge) ? 0f : MagicChargeRules.Heat(charge,rank); }
    }
}
