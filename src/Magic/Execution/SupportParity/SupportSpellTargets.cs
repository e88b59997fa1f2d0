/*
 * Selects friendly characters for support spells from the MagicQuery.All list. Allies gathers
 * every ally within a radius of a point, and Nearest picks the closest other ally to the caster.
 * Both rely on IsAlly, which narrows by kind and faction and then rejects anything IsEnemy reports
 * as hostile. All distance tests compare squared lengths against a squared radius.
 */
namespace PRIRONOR.Magic.Execution.SupportParity
{
    using System.Collections.Generic;
    using PRIRONOR.Magic.Runtime;
    using PRIRONOR.Magic.Talents;
    using UnityEngine;

    internal static class SupportSpellTargets
    {
        internal static List<Character> Allies(Player caster, Vector3 center, float radius)
        {
            MagicTalentCast cast = MagicTalentCapstone.Current;
            // The talent range multiplier applies only when the capstone cast in progress belongs
            // to this caster. For example, radius 10 with Range 1.5 gives 15, tested as 225
            // squared.
            if (cast != null && cast.Caster == caster)
                radius *= MagicTalentProvider.Instance.For(caster, (int)cast.School).Range;
            List<Character> result = new List<Character>();
            List<Character> all = MagicQuery.All;
            float radiusSq = radius * radius;
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (IsAlly(caster, c) && (c.transform.position - center).sqrMagnitude <= radiusSq)
                    result.Add(c);
            }
            return result;
        }

        internal static bool IsAlly(Player caster, Character target)
        {
            if (target == null || target.IsDead()) return false;
            // The caster always qualifies; anyone else must be a player, tamed, or in the Players
            // or Dverger faction.
            if (target != caster && !target.IsPlayer() && !target.IsTamed() &&
                target.GetFaction() != Character.Faction.Players &&
                target.GetFaction() != Character.Faction.Dverger) return false;
            return !IsEnemy(caster, target);
        }

        internal static bool IsEnemy(Player caster, Character target)
        {
            if (target == null || target == caster || target.IsDead()) return false;
            Player pv = target as Player;
            // Other players count as enemies only when both sides have PvP enabled; every other
            // character is judged by BaseAI.IsEnemy.
            return pv == null ? BaseAI.IsEnemy(caster, target) :
                caster.IsPVPEnabled() && pv.IsPVPEnabled();
        }

        internal static Character Nearest(Player caster, float radius)
        {
            Character result = null;
            // Starting the best distance at the squared radius means only characters strictly
            // inside the radius can win. On ties the earlier list entry is kept.
            float best = radius * radius;
            List<Character> all = MagicQuery.All;
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == caster || !IsAlly(caster, c)) continue;
                float d = (c.transform.position - caster.transform.position).sqrMagnitude;
                if (d >= best) continue;
                result = c;
                best = d;
            }
            return result;
        }
    }
}
