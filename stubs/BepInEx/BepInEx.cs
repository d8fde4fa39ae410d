// Stand-in for the BepInEx mod loader (BepInEx): the plug-in attribute, the plug-in base class
// and a log source that prints each line. The loading itself is the host's part.
using System;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string Name { get; }

        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(info?.Name ?? GetType().Name);
        }

        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
