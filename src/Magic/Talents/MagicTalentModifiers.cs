/*
 * Turns one school's talent choices into numeric factors, starting from an identity where every
 * factor is 1 and no flag is set.
 */
using System; using PRIRONOR.Foundation.Public.Talents;
namespace PRIRONOR.Magic.Talents {
    internal struct MagicTalentModifiers {
        internal float Power, Cost, Cooldown, Range, Duration; internal bool Focus, Burst, Echo; internal float Equipped; internal float CostReduction;
        internal static readonly MagicTalentModifiers Identity = new MagicTalentModifiers { Power = 1, Cost = 1, Cooldown = 1, Range = 1, Duration = 1, Equipped = 1 };
        /// <summary>
        /// Walks tiers 1 to 7 and keys on the text after the last dot of each chosen node id.
        /// Unknown branches are ignored, and an unreadable state yields Identity.
        /// </summary>
        internal static MagicTalentModifiers Read(TalentChoiceState state) { MagicTalentModifiers modifiers = Identity; if (!state.IsReadable) return modifiers; float power = 0f, cost = 0f, cooldown = 0f, mana = 0f; for (int tier = 1; tier <= 7; tier++) { string node = state.Choice(tier); if (node == null) continue; string branch = node.Substring(node.LastIndexOf('.') + 1); switch (branch) { case "focus": modifiers.Focus = true; break; case "echo": modifiers.Echo = true; break; case "sober": case "efficient": case "austere": cost += .05f; break; case "fluid": cooldown += .05f; break; case "reach": modifiers.Range += .08f; break; case "reserve": modifiers.Duration += .1f; break; case "intense": power += .12f; mana += .1f; break; case "agile": cooldown += .1f; power -= .08f; break; case "precise": power += .1f; break; case "burst": modifiers.Burst = true; break; case "veteran": cost += .1f; power -= .1f; break; case "offensive": power += .15f; mana += .15f; break; case "versatile": modifiers.Duration += .1f; cooldown += .05f; break; } }
            // The cost reduction caps at 0.15, and mana surcharges add back onto cost. Choosing
            // intense, sober and veteran gives Power 1.02 and Cost 1 + 0.10 − 0.15 = 0.95.
            modifiers.CostReduction = Math.Min(.15f, cost);
            modifiers.Power += power;
            modifiers.Cost += mana - modifiers.CostReduction;
            // Cooldown cuts are capped at 0.2, so Cooldown never drops below 0.8.
            modifiers.Cooldown -= Math.Min(.2f, cooldown);
            return modifiers;
        }
    }
}
