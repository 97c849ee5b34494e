// Stand-in for BepInEx, the plug-in loader, which is not rebuilt here: the plug-in attribute, the
// plug-in's base class and a log source that writes each line to standard output.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");

        public void LogError(object data) => Console.WriteLine($"[Error:{SourceName}] {data}");
    }
}
