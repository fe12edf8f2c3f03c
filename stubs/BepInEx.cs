// Stand-in for the BepInEx mod loader: the plug-in attributes, BaseUnityPlugin with Info and Logger,
// ManualLogSource, and Host.Loader, which loads every plug-in DLL below a plugins folder and creates
// each [BepInPlugin] class on its own GameObject with Info.Location set to its DLL's path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Only Name is kept and GUID and Version are dropped, whereas the BepInEx attribute
        /// exposes all three.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// Both arguments are ignored here, while the BepInEx attribute stores them and its loader
        /// uses them to order plug-ins and to skip those missing a hard dependency.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }

        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        internal static string loading;

        protected BaseUnityPlugin()
        {
            Info = new PluginInfo { Location = loading };
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source)
        {
            this.source = source;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   : " + source + "] " + data);
        }

        public void LogError(object data)
        {
            Console.WriteLine("[Error  : " + source + "] " + data);
        }
    }
}

namespace Host
{
    public static class Loader
    {
        private static string folder;

        public static List<BepInEx.BaseUnityPlugin> LoadPlugins(string pluginsFolder)
        {
            if (folder == null) AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            folder = pluginsFolder;
            var plugins = new List<BepInEx.BaseUnityPlugin>();
            foreach (var path in Directory.GetFiles(pluginsFolder, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                var assembly = Loaded(AssemblyName.GetAssemblyName(path).Name) ?? Assembly.LoadFrom(path);
                foreach (var type in assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInEx.BepInPlugin>() != null))
                {
                    BepInEx.BaseUnityPlugin.loading = path;
                    plugins.Add((BepInEx.BaseUnityPlugin)new GameObject(type.FullName).AddComponent(type));
                }
            }
            return plugins;
        }

        private static Assembly Loaded(string name)
        {
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
        }

        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name).Name;
            var path = Directory.GetFiles(folder, name + ".dll", SearchOption.AllDirectories).FirstOrDefault();
            return Loaded(name) ?? (path != null ? Assembly.LoadFrom(path) : null);
        }
    }
}
