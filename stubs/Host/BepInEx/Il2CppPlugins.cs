// Stand-in for BepInEx's IL2CPP plug-in loading (BasePlugin, the chain loader): a plug-in is created
// and loaded in this process, and its components go to the Unity stand-in's frame loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    /// <summary>The loaded plug-ins, keyed by GUID.</summary>
    public abstract class BaseChainloader<TPlugin>
    {
        public Dictionary<string, TPlugin> Plugins { get; } = new();
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>A plug-in. Its settings and log source are made when it is created, named after its BepInPlugin.</summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            BepInPlugin? metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile();
            Log = Logger.CreateLogSource(metadata?.Name ?? GetType().Name);
        }

        public ConfigFile Config { get; }

        public ManualLogSource Log { get; }

        public abstract void Load();

        /// <summary>
        /// Creates the component through its (IntPtr) constructor, with Zero so it gets a fresh
        /// pointer, and adds it to the frame loop, which calls its Update once per frame.
        /// </summary>
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            ConstructorInfo constructor = typeof(T).GetConstructor(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, new[] { typeof(IntPtr) })
                ?? throw new MissingMethodException(typeof(T).FullName, ".ctor(IntPtr)");
            T component = (T)constructor.Invoke(new object[] { IntPtr.Zero });
            Frames.Register(component);
            return component;
        }
    }

    /// <summary>Loads plug-ins as BepInEx does and lists the loaded ones by GUID.</summary>
    public sealed class IL2CPPChainloader : Bootstrap.BaseChainloader<BasePlugin>
    {
        private static readonly ManualLogSource LoaderLog = Logger.CreateLogSource("BepInEx");

        public static IL2CPPChainloader Instance { get; } = new();

        public T Load<T>() where T : BasePlugin => (T)Load(typeof(T));

        /// <summary>
        /// Creates the plug-in, lists it under its GUID and calls its Load. A GUID already loaded
        /// returns the plug-in loaded first. Paths' folders are created first.
        /// </summary>
        public BasePlugin Load(Type pluginType)
        {
            BepInPlugin metadata = pluginType.GetCustomAttribute<BepInPlugin>()
                ?? throw new ArgumentException($"{pluginType.FullName} has no BepInPlugin attribute");
            if (Plugins.TryGetValue(metadata.GUID, out BasePlugin? loaded))
            {
                return loaded;
            }
            Directory.CreateDirectory(Paths.BepInExRootPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            LoaderLog.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            BasePlugin plugin = (BasePlugin)Activator.CreateInstance(pluginType, nonPublic: true)!;
            Plugins[metadata.GUID] = plugin;
            try
            {
                plugin.Load();
            }
            catch
            {
                Plugins.Remove(metadata.GUID);
                throw;
            }
            return plugin;
        }
    }
}
