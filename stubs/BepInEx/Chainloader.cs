// Stand-in for BepInEx's Chainloader, the host side that starts a plugin (plain, written from the plugin's needs; not BepInEx's code).
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static PluginInfo pending;
        private static Type pendingType;

        /// <summary>
        /// Each plugin gets its own GameObject named by GUID and no dependency check runs; BepInEx
        /// checks dependencies and adds all plugins to one shared manager object.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType, string location = null)
        {
            if (!typeof(BaseUnityPlugin).IsAssignableFrom(pluginType))
                throw new ArgumentException(pluginType + " is not a BaseUnityPlugin");
            PluginInfo info = Describe(pluginType, location);
            var holder = new GameObject(info.Metadata.GUID);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            pending = info;
            pendingType = pluginType;
            try { return (BaseUnityPlugin)holder.AddComponent(pluginType); }
            finally { pending = null; pendingType = null; }
        }

        internal static PluginInfo TakeInfo(Type pluginType)
        {
            PluginInfo info = pendingType == pluginType ? pending : Describe(pluginType, null);
            pending = null;
            pendingType = null;
            return info;
        }

        private static PluginInfo Describe(Type pluginType, string location)
        {
            var metadata = pluginType.GetCustomAttribute<BepInPlugin>()
                ?? throw new ArgumentException(pluginType + " has no BepInPlugin attribute");
            return new PluginInfo(metadata, location ?? pluginType.Assembly.Location);
        }
    }
}
