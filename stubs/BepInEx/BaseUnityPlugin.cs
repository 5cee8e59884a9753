// Stand-in for the plug-in loader's (BepInEx) BaseUnityPlugin: only what the plug-in calls.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace BepInEx
{
    /// <summary>
    /// Base class of a plug-in: a MonoBehaviour whose Config is the file
    /// <c>&lt;Paths.BepInExRootPath&gt;/config/&lt;GUID&gt;.cfg</c> named by its [BepInPlugin], and whose Info is the
    /// loader's record of it. Both are set up when the component is constructed, so they are ready in Awake.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null)
                throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute");

            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info))
                info = new PluginInfo { Metadata = metadata };
            info.Instance = this;
            Info = info;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }
    }
}
