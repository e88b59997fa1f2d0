namespace PRIRONOR.Companions.UI;

/// <summary>
/// Nameplate text: a generated name carrying a published «alias» shows one of the two, chosen
/// stably from the generated name; the local player's companions are tinted and the group follows.
/// </summary>
internal static class NameplateIdentityRules
{
    internal static string Format(string fullName, string group, bool mine = false)
    {
        if (string.IsNullOrEmpty(fullName))
            return string.Empty;
        var published_start = fullName.IndexOf('«');
        var published_end = fullName.LastIndexOf('»');
        var name = fullName;
        if (published_start > 0 && published_end > published_start)
        {
            var generated = fullName.Substring(0, published_start).TrimEnd();
            // FNV-1a over the generated name, so the same name always makes the same choice.
            var hash = 2166136261u;
            for (var i = 0; i < generated.Length; i++)
            {
                hash ^= generated[i];
                hash *= 16777619u;
            }
            // About 40 in 100 names show the alias and the rest the generated part; an alias at
            // index 0 is never split.
            name = hash % 100u < 40u
                ? fullName.Substring(published_start + 1, published_end - published_start - 1)
                : generated;
        }
        if (mine)
            name = "<color=#9BE38A>" + name + "</color>";
        return string.IsNullOrEmpty(group) ? name : name + " <color=#FFE09A>«" + group + "»</color>";
    }
}
