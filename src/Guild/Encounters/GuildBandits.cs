/*
 * Bandit encounter enums: lair kinds, squad roles and internal effect kinds.
 */
namespace PRIRONOR.Guild.Encounters
{
    public enum GuildLairKind
    {
        Camp,
        Fort
    }

    public enum BanditSquadRole { Front, Flanker, Trapper, Support, Swordsman, Archer, Mage }

    internal enum GuildBanditEffect { Sand, Net, Heal, Fury, Harden, Sprint, Warning, Smoke }
}
