// Stand-in for ServerSync's ConfigSync and CustomSyncedValueBase: a small replacement written from the plug-in's callers, not the real library.
// Compiled into the plug-in (with src/ServerSync's internal half). The server pushes its synced values to each peer that joins and to
// everybody when one changes, through the routed RPC "<name> ConfigSync"; a client takes them, keeping its own values aside until it
// leaves, and only an admin client's edits of a locked configuration go back to the server.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;

namespace ServerSync
{
    internal class ConfigSync
    {
        private static readonly List<ConfigSync> Instances = new List<ConfigSync>();
        private readonly List<OwnConfigEntryBase> _allConfigs = new List<OwnConfigEntryBase>();
        private OwnConfigEntryBase _lockedConfig;
        private readonly Dictionary<OwnConfigEntryBase, object> _serverValues = new Dictionary<OwnConfigEntryBase, object>();
        // True on a client from the first server package until it leaves.
        private bool _hasServerValues;
        private bool _serverSaysAdmin;
        private bool _applying;

        public ConfigSync(string name)
        {
            Name = name;
            if (Instances.Count == 0)
            {
                Harmony harmony = new Harmony("ServerSync-standin");
                harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.Awake)), postfix: new HarmonyMethod(typeof(ConfigSync), nameof(RegisterRpcs)));
                harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.AddPeer)), postfix: new HarmonyMethod(typeof(ConfigSync), nameof(SendToNewPeer)));
                harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.OnDestroy)), prefix: new HarmonyMethod(typeof(ConfigSync), nameof(RestoreLocalValues)));
            }
            Instances.Add(this);
        }

        public string Name { get; }

        public string DisplayName { get; set; }

        public string CurrentVersion { get; set; }

        public string MinimumRequiredVersion { get; set; }

        private string RpcName => Name + " ConfigSync";

        private static bool IsServer => ZNet.instance == null || ZNet.instance.IsServer();

        // The server is admin of itself; a client is one when the server says so.
        public bool IsAdmin => IsServer || _serverSaysAdmin;

        // Follows the locking entry: locked while its value is not 0 (Off).
        public bool IsLocked => _lockedConfig != null && ((IConvertible)_lockedConfig.BaseConfig.BoxedValue).ToInt32(CultureInfo.InvariantCulture) != 0;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            SyncedConfigEntry<T> syncedEntry = configEntry.Description.Tags?.OfType<SyncedConfigEntry<T>>().FirstOrDefault();
            if (syncedEntry != null)
            {
                return syncedEntry;
            }
            syncedEntry = new SyncedConfigEntry<T>(configEntry);
            // Callers find the synced entry among the description's tags.
            configEntry.Description.Tags = (configEntry.Description.Tags ?? new object[0]).Concat(new object[] { syncedEntry }).ToArray();
            _allConfigs.Add(syncedEntry);
            configEntry.SettingChanged += (sender, args) => OnLocalChange(syncedEntry);
            return syncedEntry;
        }

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            SyncedConfigEntry<T> syncedEntry = AddConfigEntry(lockingConfig);
            _lockedConfig = syncedEntry;
            return syncedEntry;
        }

        private static void RegisterRpcs()
        {
            foreach (ConfigSync sync in Instances)
            {
                ZRoutedRpc.instance?.Register<ZPackage>(sync.RpcName, sync.RPC_ConfigSync);
            }
        }

        private static void SendToNewPeer(ZNetPeer peer)
        {
            if (!IsServer || ZRoutedRpc.instance == null) return;
            foreach (ConfigSync sync in Instances)
            {
                bool admin = ZNet.instance.ListContainsId(ZNet.instance.m_adminList, peer.m_uid.ToString(CultureInfo.InvariantCulture));
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, sync.RpcName, sync.Package(sync._allConfigs.Where(c => c.SynchronizedConfig), admin));
            }
        }

        /// <summary>Leaving the server gives every entry its own value back.</summary>
        private static void RestoreLocalValues()
        {
            foreach (ConfigSync sync in Instances.Where(s => s._hasServerValues))
            {
                sync._applying = true;
                foreach (OwnConfigEntryBase config in sync._allConfigs.Where(c => c.LocalBaseValue != null))
                {
                    config.BaseConfig.BoxedValue = config.LocalBaseValue;
                    config.LocalBaseValue = null;
                }
                sync._applying = false;
                sync._hasServerValues = sync._serverSaysAdmin = false;
                sync._serverValues.Clear();
            }
        }

        // Version, minimum version, admin flag ("" when the package doesn't speak of it), then section / key / value per entry, all as text.
        private ZPackage Package(IEnumerable<OwnConfigEntryBase> configs, bool? admin)
        {
            ZPackage package = new ZPackage();
            List<OwnConfigEntryBase> list = configs.ToList();
            foreach (string field in new[] { CurrentVersion ?? "", MinimumRequiredVersion ?? "", admin == null ? "" : admin.Value ? "1" : "0", list.Count.ToString(CultureInfo.InvariantCulture) })
            {
                package.Write(field);
            }
            foreach (OwnConfigEntryBase config in list)
            {
                package.Write(config.BaseConfig.Definition.Section);
                package.Write(config.BaseConfig.Definition.Key);
                package.Write(config.BaseConfig.GetSerializedValue());
            }
            return package;
        }

        private void OnLocalChange(OwnConfigEntryBase config)
        {
            if (_applying || !config.SynchronizedConfig || ZRoutedRpc.instance == null) return;
            if (IsServer)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, Package(new[] { config }, null));
            }
            else if (_hasServerValues && IsLocked && IsAdmin)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RpcName, Package(new[] { config }, null));
            }
            else if (_hasServerValues && IsLocked && _serverValues.TryGetValue(config, out object serverValue))
            {
                // Only admins change a locked configuration: the server's value comes back.
                _applying = true;
                config.BaseConfig.BoxedValue = serverValue;
                _applying = false;
            }
        }

        private void RPC_ConfigSync(long sender, ZPackage package)
        {
            package.SetPos(0);
            string version = package.ReadString();
            string minimum = package.ReadString();
            string admin = package.ReadString();
            int count = int.Parse(package.ReadString(), CultureInfo.InvariantCulture);
            if (IsServer)
            {
                // A client's edit: taken only from an admin while the configuration is locked.
                if (sender == ZNet.GetUID() || !ZNet.instance.ListContainsId(ZNet.instance.m_adminList, sender.ToString(CultureInfo.InvariantCulture))) return;
                ApplyEntries(package, count, false);
                return;
            }
            if (sender != ZRoutedRpc.instance.GetServerPeerID()) return;
            // Each side requires the other's version to be at least its own minimum.
            if (!AtLeast(version, MinimumRequiredVersion) || !AtLeast(CurrentVersion, minimum))
            {
                UnityEngine.Debug.LogError("[ServerSync] " + (DisplayName ?? Name) + ": the server runs version " + version + ", this client " + CurrentVersion + "; its configuration is not taken.");
                return;
            }
            if (admin.Length > 0) _serverSaysAdmin = admin == "1";
            _hasServerValues = true;
            ApplyEntries(package, count, true);
        }

        private void ApplyEntries(ZPackage package, int count, bool keepLocal)
        {
            _applying = !IsServer;
            for (int i = 0; i < count; i++)
            {
                string section = package.ReadString();
                string key = package.ReadString();
                string value = package.ReadString();
                OwnConfigEntryBase config = _allConfigs.FirstOrDefault(c => c.BaseConfig.Definition.Section == section && c.BaseConfig.Definition.Key == key);
                if (config == null || !config.SynchronizedConfig) continue;
                if (keepLocal && config.LocalBaseValue == null) config.LocalBaseValue = config.BaseConfig.BoxedValue;
                config.BaseConfig.BoxedValue = TomlTypeConverter.ConvertToValue(value, config.BaseConfig.SettingType);
                if (keepLocal) _serverValues[config] = config.BaseConfig.BoxedValue;
            }
            _applying = false;
        }

        private static bool AtLeast(string version, string minimum) =>
            string.IsNullOrEmpty(minimum) || Version.TryParse(version, out Version have) && Version.TryParse(minimum, out Version need) && have >= need;
    }

    internal abstract class CustomSyncedValueBase
    {
        protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
        {
        }

        public object LocalBaseValue;

        // The server owns every custom value.
        protected bool localIsOwner => ZNet.instance == null || ZNet.instance.IsServer();

        public object BoxedValue { get; set; }
    }
}
