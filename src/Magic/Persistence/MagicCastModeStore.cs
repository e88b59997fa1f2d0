/*
 * Stores a cast mode for each spell in a string dictionary, under the key prefix plus the spell
 * id, as an invariant-culture integer. Get and Set both pass the mode through
 * MagicCastModeRules.Sanitize, and Cycle chains them: it reads the current mode, takes
 * MagicCastModeRules.Next and writes that back.
 */
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Magic.Definitions;
namespace PRIRONOR.Magic.Persistence {
/// <summary>Per-character, per-spell cast mode. No stored mode means the default mode.</summary>
public static class MagicCastModeStore {
    public const string KeyPrefix = "MT.Magic.v2.CastMode.";

    public static MagicCastMode Get(
        IDictionary<string, string> data,
        MagicSpellDefinition spell) {
        if (data == null || spell == null) return MagicCastMode.Default;
        if (!data.TryGetValue(KeyPrefix + spell.Id, out string raw)) {
            return MagicCastMode.Default;
        }
        // Missing, unparsable or out-of-range values (only 0 to 3 are accepted) fall back to
        // Default instead of throwing.
        if (!int.TryParse(
                raw,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int value) || value < 0 || value > 3) {
            return MagicCastMode.Default;
        }
        return MagicCastModeRules.Sanitize(spell, (MagicCastMode)value);
    }

    public static void Set(
        IDictionary<string, string> data,
        MagicSpellDefinition spell,
        MagicCastMode mode) {
        if (data == null || spell == null) return;
        mode = MagicCastModeRules.Sanitize(spell, mode);
        // Default is never written; removing the key keeps absence as the single encoding of the
        // default.
        if (mode == MagicCastMode.Default) {
            data.Remove(KeyPrefix + spell.Id);
            return;
        }
        data[KeyPrefix + spell.Id] =
            ((int)mode).ToString(CultureInfo.InvariantCulture);
    }

    public static MagicCastMode Cycle(
        IDictionary<string, string> data,
        MagicSpellDefinition spell) {
        MagicCastMode next = MagicCastModeRules.Next(spell, Get(data, spell));
        Set(data, spell, next);
        return next;
    }
}
}
