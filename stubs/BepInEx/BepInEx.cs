// Stand-in for BepInEx: BaseUnityPlugin, BepInPlugin, Paths, logging (ManualLogSource and listeners)
// and a chainloader that loads a plug-in DLL and adds its BaseUnityPlugin to a GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    /// <summary>
    /// ConfigPath has a public setter and a default beside the running assembly here, while BepInEx
    /// sets it itself from the game's root folder.
    /// </summary>
    public static class Paths
    {
        /// <summary>Folder of the settings files; the host sets it (BepInEx/config under the game).</summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault()
                       ?? throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no BepInPlugin attribute");
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            // This passes true for saveOnInit, so a settings file is written as soon as none
            // exists. BepInEx passes false here and writes the file only as entries are bound.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        /// <summary>Loads the DLL and adds each of its plug-in classes to the manager object, which wakes them.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(string assemblyPath)
        {
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            var asm = Assembly.LoadFrom(assemblyPath);
            var loaded = new List<BaseUnityPlugin>();
            // This takes every concrete plug-in class in the DLL without the dependency,
            // incompatibility, process and duplicate-GUID checks that BepInEx makes before
            // loading.
            foreach (var t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.IsDefined(typeof(BepInPlugin), false)))
            {
                var meta = (BepInPlugin)t.GetCustomAttributes(typeof(BepInPlugin), false)[0];
                Debug.Log("[Chainloader] Loading [" + meta.Name + " " + meta.Version + "]");
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(t);
                loaded.Add(plugin);
                Plugins.Add(plugin);
            }
            return loaded;
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogSource { string SourceName { get; } }

    public interface ILogListener { void LogEvent(object sender, LogEventArgs eventArgs); }

    public static class Logger
    {
        public static readonly List<ILogListener> Listeners = new List<ILogListener>();
        public static readonly List<ILogSource> Sources = new List<ILogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var s = new ManualLogSource(sourceName);
            Sources.Add(s);
            return s;
        }

        internal static void Send(ILogSource source, LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, source);
            foreach (var l in Listeners.ToList()) l.LogEvent(source, e);
        }
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Logger.Send(this, level, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
