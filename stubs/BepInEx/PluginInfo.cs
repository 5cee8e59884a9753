// Stand-in for the plug-in loader's (BepInEx) PluginInfo: only what the plug-in calls.
namespace BepInEx
{
    /// <summary>What the loader knows of one loaded plug-in: its attribute data and its component.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => Metadata == null ? "(plug-in)" : $"{Metadata.Name} {Metadata.Version}";
    }
}
