// Stand-in for BepInEx (BaseUnityPlugin): a MonoBehaviour with its config file and log source.
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            // Without a BepInPlugin attribute this stub falls back to the type's names, where
            // BepInEx throws instead.
            string guid = meta != null ? meta.GUID : GetType().FullName;
            Logger = new ManualLogSource(meta != null ? meta.Name : GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), false, meta);
        }
    }
}
