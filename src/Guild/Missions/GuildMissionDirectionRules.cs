/*
 * Two data holders for scout dispatches: GuildScoutDestination is read-only once it is built
 * inside this assembly, while GuildScoutOrder exposes public mutable fields that any caller can
 * set directly.
 */
namespace PRIRONOR.Guild.Missions
{
    public sealed class GuildScoutDestination
    {
        public string Id { get; }
        public string Location { get; }
        public string Biome { get; }
        public int Danger { get; }
        public bool Boss { get; }
        internal GuildScoutDestination(string id, string location, string biome, int danger, bool boss)
        { Id = id; Location = location; Biome = biome; Danger = danger; Boss = boss; }
    }

    public sealed class GuildScoutOrder
    {
        public string Destination;
        public GuildScoutCompany Company;
        public GuildScoutResult Result;
        public double ReturnTime;
        public int Cost;
        public bool HasPlace;
        public float X;
        public float Z;
    }
}
