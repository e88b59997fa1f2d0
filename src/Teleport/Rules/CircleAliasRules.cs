using System.Collections.Generic;

namespace PRIRONOR.Teleport.Rules
{
    /// <summary>Per-player circle aliases in the player's custom data, one key per circle id.</summary>
    internal static class CircleAliasRules
    {
        internal const string KeyPrefix = "PRIRONOR.Teleport.Alias.";
        internal const int MaxLength = 40;

        /// <summary>Empty when no alias is stored.</summary>
        internal static string Get(Dictionary<string, string> data, string id) =>
            data != null && id != null && data.TryGetValue(KeyPrefix + id, out string alias) && alias != null ? alias : string.Empty;

        /// <summary>Stores the trimmed alias; empty text removes it. Too long or control characters are refused.</summary>
        internal static bool Set(Dictionary<string, string> data, string id, string text)
        {
            if (data == null || string.IsNullOrEmpty(id)) return false;
            text = (text ?? string.Empty).Trim();
            if (text.Length > MaxLength) return false;
            foreach (char c in text) if (char.IsControl(c)) return false;
            if (text.Length == 0) data.Remove(KeyPrefix + id); else data[KeyPrefix + id] = text;
            return true;
        }
    }
}
