namespace PRIRONOR.Trade
{
    /// <summary>Tags a config entry for configuration managers: an admin-only entry is decided by the server.</summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
    }
}
