// Stand-in for the plug-in loader's (BepInEx) Chainloader: the plug-in list and the stand-in loader entry.
//
// Loader entry: Chainloader.LoadPlugin(Type pluginType) loads one plug-in as the loader does: it records a PluginInfo
// (Metadata = the type's [BepInPlugin]) in PluginInfos under the GUID, creates a GameObject for it and AddComponent(type)s
// the plug-in there, so its Awake runs (Config and Info are ready then), and sets PluginInfo.Instance to the component.
// It expects a type derived from BaseUnityPlugin with a [BepInPlugin] attribute and a GUID not loaded yet; it returns the
// PluginInfo. [BepInDependency] is not checked (nothing here loads the other plug-ins).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads the plug-in type: GameObject, AddComponent (runs Awake), PluginInfo recorded.</summary>
        public static PluginInfo LoadPlugin(Type pluginType)
        {
            if (pluginType == null) throw new ArgumentNullException(nameof(pluginType));
            if (!typeof(BaseUnityPlugin).IsAssignableFrom(pluginType))
                throw new ArgumentException($"{pluginType.FullName} is not a BaseUnityPlugin", nameof(pluginType));
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            if (metadata == null)
                throw new ArgumentException($"{pluginType.FullName} has no [BepInPlugin] attribute", nameof(pluginType));
            if (PluginInfos.ContainsKey(metadata.GUID))
                throw new InvalidOperationException($"A plug-in with GUID {metadata.GUID} is already loaded");

            var info = new PluginInfo { Metadata = metadata };
            PluginInfos[metadata.GUID] = info;
            try
            {
                var host = new GameObject(metadata.GUID);
                UnityEngine.Object.DontDestroyOnLoad(host);
                info.Instance = (BaseUnityPlugin)host.AddComponent(pluginType);
            }
            catch
            {
                PluginInfos.Remove(metadata.GUID);
                throw;
            }
            return info;
        }
    }
}
