/*
 * Stand-in for the plugin host, BepInEx for IL2CPP: the plugin attribute, the host's folders
 * (which the program playing the host sets), a log source that writes to the console, and the
 * plugin base class whose AddComponent attaches a behaviour to the host's own game object.
 */
using System;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; set; }
        public static string PluginPath { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public readonly string SourceName;
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => Console.WriteLine($"[Info  {SourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error {SourceName}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        static GameObject manager;
        public Logging.ManualLogSource Log { get; }

        protected BasePlugin()
        {
            var a = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Log = new Logging.ManualLogSource(a?.Name ?? GetType().Name);
        }

        public abstract void Load();

        /// <summary>The type must have been registered with IL2CPP first, as in the host.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            if (!Il2CppInterop.Runtime.Injection.ClassInjector.Registered.Contains(typeof(T)))
                throw new InvalidOperationException(typeof(T).Name + " is not registered in IL2CPP");
            manager ??= new GameObject("BepInEx_Manager");
            return manager.AddComponent<T>();
        }
    }
}
