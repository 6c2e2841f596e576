// Stand-in for the host (BepInEx): plain replacement so the plug-in runs; not the real API.
using System;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string Name { get; }
        public BepInPlugin(string guid, string name, string version) { Name = name; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        ManualLogSource logger;
        // The source is named after the plug-in's attribute, as the loader names it.
        protected ManualLogSource Logger => logger ??= new ManualLogSource(((BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin)))?.Name ?? GetType().Name);
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        void Log(string level, object data) => Console.Error.WriteLine("[" + level + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);
        public void LogDebug(object data) => Log("Debug  ", data);
    }
}
