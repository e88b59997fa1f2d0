namespace PRIRONOR.Guild.Teleport.Rules;

/// <summary>Deterministic contract rules for Ancient Circle commands.</summary>
public static class CircleContractRules
{
    /// <summary>Returns true when a normalized command is allowed.</summary>
    public static bool CanApply(CircleContractState state, CircleContractCommand command,
        long holderId, long requesterId, bool requesterIsFirstDiscoverer)
    {
        // A zero requester is never allowed any command.
        if (requesterId == 0) return false;
        switch (command)
        {
            case CircleContractCommand.Claim:
                // Only the first discoverer can claim an unclaimed circle.
                return state == CircleContractState.Unclaimed && requesterIsFirstDiscoverer;
            case CircleContractCommand.Lease:
                return state == CircleContractState.Private && holderId == requesterId;
            case CircleContractCommand.EndLease:
                // Only the holder can end a lease, and only while the circle is leased.
                return state == CircleContractState.Leased && holderId == requesterId;
            case CircleContractCommand.Sell:
                return state == CircleContractState.Private && holderId == requesterId;
            default:
                return false;
        }
    }

    /// <summary>Returns the next state after an accepted command.</summary>
    public static CircleContractState Next(CircleContractState state,
        CircleContractCommand command)
    {
        switch (command)
        {
            case CircleContractCommand.Claim: return CircleContractState.Private;
            case CircleContractCommand.Lease: return CircleContractState.Leased;
            case CircleContractCommand.EndLease: return CircleContractState.Private;
            case CircleContractCommand.Sell: return CircleContractState.Sold;
            default: return state;
        }
    }

    /// <summary>Gets whether the Guild server may operate the circle.</summary>
    public static bool GuildOperates(CircleContractState state)
    {
        // Unclaimed and private circles stay under their holder and are never run by the guild.
        return state == CircleContractState.Leased || state == CircleContractState.Sold
            || state == CircleContractState.GuildNative;
    }

    /// <summary>Shows management only to a private holder's private detail client.</summary>
    public static bool ShowsManagement(CircleContractState state,
        long holderId, long viewerId)
    {
        // GuildNative circles have no private holder, so management is never shown for them.
        return viewerId != 0 && holderId == viewerId
            && (state == CircleContractState.Private
                || state == CircleContractState.Leased
                || state == CircleContractState.Sold);
    }

    /// <summary>Maps pre-contract T3/T4 data without inferring abandonment from the map.</summary>
    public static CircleContractState FromLegacy(int owner, long sellerId)
    {
        // Any owner value other than 2 maps to Unclaimed, even where the old data named a holder.
        if (owner != 2) return CircleContractState.Unclaimed;
        // Owner 2 with no seller is guild native; with a seller it was sold.
        return sellerId == 0 ? CircleContractState.GuildNative
            : CircleContractState.Sold;
    }
}
