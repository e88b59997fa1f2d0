namespace PRIRONOR.Magic.Kernel
{
    /// <summary>Tags a config entry for the configuration manager: an admin-only entry is decided by the server.</summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
    }
}
