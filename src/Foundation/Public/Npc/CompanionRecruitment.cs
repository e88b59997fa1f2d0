/*
 * Forwards companion recruitment, guarding and item handoff to one registered provider, along with
 * optional follow, release, alias and naming features. Each optional feature is a separate
 * interface found with a cast. A provider implementing only ICompanionRecruitmentProvider
 * therefore still works, and those calls fall back to false, the unchanged name or null. With no
 * provider, every call returns false or its default value. Register replaces any earlier
 * registration, and an old registration's Dispose clears the slot only while it is still current.
 */
using System;

namespace PRIRONOR.Foundation.Public.Npc;

public static class CompanionRecruitment
{
    static Registration _registration;
    /// <summary>
    /// Returns false when no provider is registered, when the provider lacks
    /// ICompanionFollowOrders, and when the provider itself returns false; callers cannot tell
    /// these cases apart.
    /// </summary>
    public static bool SetFollowOrder(Character character, long leaderId, bool following)
        => (_registration?.Provider as ICompanionFollowOrders)?.SetFollowOrder(character, leaderId, following) ?? false;
    public static bool Release(Character character, long leaderId)
        => (_registration?.Provider as ICompanionRelease)?.Release(character, leaderId) ?? false;
    /// <summary>Apply a host's purely visible alias without changing identity or its original name.</summary>
    public static string WithAlias(Character character, string personalName)
        => (_registration?.Provider as ICompanionAliasNames)?.WithAlias(character, personalName) ?? personalName;
    public static bool Available => _registration?.Provider != null;
    public static string PersonalName(Character character)
        => (_registration?.Provider as ICompanionPersonalNames)?.PersonalName(character);

    public static bool TryRecruit(Character companion, Player leader, int baseStage, float leash, out string reason)
    {
        // Reason stays null when no provider is registered; otherwise the provider sets it.
        reason = null;
        return _registration?.Provider != null && _registration.Provider.TryRecruit(companion, leader, baseStage, leash, out reason);
    }

    public static void Prepare(Character companion, int baseStage, float leash) => _registration?.Provider?.Prepare(companion, baseStage, leash);
    public static bool Guard(Character companion, Player leader) => _registration?.Provider?.Guard(companion, leader) ?? false;
    public static bool ReceiveItem(Character companion, Player giver, ItemDrop.ItemData item)
        => _registration?.Provider?.ReceiveItem(companion, giver, item) ?? false;

    public static IDisposable Register(ICompanionRecruitmentProvider provider)
    {
        if (provider == null) throw new ArgumentNullException("provider");
        return _registration = new Registration(provider);
    }

    sealed class Registration : IDisposable
    {
        internal ICompanionRecruitmentProvider Provider { get; private set; }
        internal Registration(ICompanionRecruitmentProvider provider) { Provider = provider; }
        public void Dispose() { if (ReferenceEquals(_registration, this)) _registration = null; Provider = null; }
    }
}
