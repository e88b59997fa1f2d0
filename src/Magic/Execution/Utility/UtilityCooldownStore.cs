/*
 * Keeps utility spell cooldowns in the player's custom data across sessions, under keys made from
 * a fixed prefix plus the spell id. Start marks a spell "active", and Finish stores the UTC tick
 * at which its cooldown ends. Restore runs over the spell catalog for spells that use persistent
 * cooldowns, turns each stored value into remaining seconds, and applies them to the CastState. It
 * then rewrites each entry through Finish.
 */
using System.Globalization;
using PRIRONOR.Magic.Casting;
using PRIRONOR.Magic.Definitions;

namespace PRIRONOR.Magic.Execution.Utility
{
    internal static class UtilityCooldownStore
    {
        private const string Prefix="MT.Magic.UtilityCooldown.";

        internal static void Start(Player player,string id)
        {
            if(player?.m_customData!=null) player.m_customData[Prefix+id]="active";
        }

        internal static void Finish(Player player,string id,float seconds)
        {
            if(player?.m_customData!=null)
                player.m_customData[Prefix+id]=System.DateTime.UtcNow.AddSeconds(seconds).Ticks
                    .ToString(CultureInfo.InvariantCulture);
        }

        internal static void Restore(Player player,CastState state)
        {
            if(player?.m_customData==null) return;
            foreach(MagicSpellDefinition spell in MagicSpellCatalog.All)
            {
                string value;
                if(!UtilitySpellRules.PersistentCooldown(spell.Id)||
                   !player.m_customData.TryGetValue(Prefix+spell.Id,out value)) continue;
                float remaining=spell.Cooldown;
                // An "active" entry means the spell never finished, so it restores the full
                // cooldown. Entries that cannot be parsed are skipped.
                if(value!="active")
                {
                    long ticks;
                    if(!long.TryParse(value,NumberStyles.Integer,CultureInfo.InvariantCulture,out ticks)) continue;
                    // Ticks are converted at 10,000,000 per second and capped to the spell's
                    // cooldown. Example: an end time 30 s ahead with a 20 s cooldown restores 20
                    // s, and a past end time restores 0.
                    remaining=(float)System.Math.Max(0d,System.Math.Min(spell.Cooldown,
                        (ticks-System.DateTime.UtcNow.Ticks)/10000000d));
                }
                if(remaining>0f) state.SetCooldown(spell.Id,remaining);
                // Rewriting rebases the end time on the current clock, so an "active" entry
                // becomes a concrete end time.
                Finish(player,spell.Id,remaining);
            }
        }
    }
}
