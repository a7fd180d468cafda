// Stand-in for BepInEx's BaseUnityPlugin (the loader's plug-in base class); a plain stand-in, not the real loader.
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }

        public ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)System.Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            string guid = metadata != null ? metadata.GUID : GetType().FullName;
            string name = metadata != null ? metadata.Name : GetType().Name;
            Logger = BepInEx.Logging.Logger.CreateLogSource(name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), false, metadata);
        }
    }
}
