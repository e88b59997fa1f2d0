namespace PRIRONOR.SevenPowers.Orsted
{
    /// <summary>
    /// Values are stored as integers, so existing numbers must not be renumbered.
    /// </summary>
    public enum OrstedOrder
    {
        /// <summary>Seek and fight according to his own valour.</summary>
        Hostile = 0,
        /// <summary>Follow the commander.</summary>
        Follow = 1,
        /// <summary>Stay near a point and defend until dismissed or destroyed.</summary>
        Guard = 2
    }

    /// <summary>
    /// Forms in ascending order, from unarmed to God Sword.
    /// </summary>
    public enum OrstedPhase
    {
        /// <summary>Weaponless King of Thunder.</summary>
        Unarmed = 0,
        /// <summary>Dragon-Gate King of Thunder.</summary>
        DragonGate = 1,
        /// <summary>God Sword form.</summary>
        GodSword = 2
    }

    /// <summary>
    /// None must stay 0 so a default value means no contest.
    /// </summary>
    public enum OrstedDuelMode
    {
        /// <summary>No contest.</summary>
        None = 0,
        /// <summary>Hits stop at 50% and do no third-hit blast.</summary>
        Friendly = 1,
        /// <summary>Lightning blade; the third hit detonates.</summary>
        Death = 2
    }

    /// <summary>Clear AoE vocabulary for the sovereign's spells and reading skills.</summary>
    public enum OrstedSpellRole
    {
        /// <summary>Single exact curse or damage.</summary>
        Bolt = 0,
        /// <summary>Numerous close lightning.</summary>
        Volley = 1,
        /// <summary>
        /// Roles past Volley have no summary; keep numbering stable since values may be stored as
        /// integers.
        /// </summary>
        Siege = 2,
        GroupHeal = 3,
        Ward = 4,
        Cleanse = 5,
        Nova = 6,
        Summon = 7
    }
}
