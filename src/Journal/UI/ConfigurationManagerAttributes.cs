/// <summary>Tags a config entry for the settings page: an admin-only entry is decided by the server.</summary>
internal sealed class ConfigurationManagerAttributes
{
    public bool IsAdminOnly;
}
