// Stand-in for the config-manager attribute bag that the modding library (Jotunn) reads from config tags: only what the
// plug-in sets. Global namespace, as the plug-in uses it.
public sealed class ConfigurationManagerAttributes
{
    /// <summary>Only an admin may change the setting; the server's value applies to everyone.</summary>
    public bool? IsAdminOnly;
}
