// Stand-in for ServerSync's ConfigSync and CustomSyncedValueBase: a small replacement written from the plug-in's callers, not the real library.
// Compiled into the plug-in (with src/ServerSync's internal half). In this single-process game the local peer is the server, so it is the source of truth.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;

namespace ServerSync
{
    internal class ConfigSync
    {
        private readonly List<OwnConfigEntryBase> _allConfigs = new List<OwnConfigEntryBase>();
        private readonly List<CustomSyncedValueBase> _allCustomValues = new List<CustomSyncedValueBase>();
        private OwnConfigEntryBase _lockedConfig;

        public ConfigSync(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public string DisplayName { get; set; }

        public string CurrentVersion { get; set; }

        public string MinimumRequiredVersion { get; set; }

        // Admin rights belong to the server; with no network running this process is its own server.
        public bool IsAdmin => ZNet.instance == null || ZNet.instance.IsServer();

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
            return syncedEntry;
        }

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            SyncedConfigEntry<T> syncedEntry = AddConfigEntry(lockingConfig);
            _lockedConfig = syncedEntry;
            return syncedEntry;
        }

        public void AddCustomValue(CustomSyncedValueBase customValue)
        {
            if (_allCustomValues.Any(v => v.Identifier == customValue.Identifier))
            {
                throw new InvalidOperationException("Duplicate custom synced value identifier " + customValue.Identifier);
            }
            _allCustomValues.Add(customValue);
        }
    }

    internal abstract class CustomSyncedValueBase
    {
        private object _boxedValue;

        protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
        {
            Identifier = identifier;
            configSync.AddCustomValue(this);
        }

        public object LocalBaseValue;

        public string Identifier { get; }

        // The local peer is the server here, so it owns every custom value.
        protected bool localIsOwner => ZNet.instance == null || ZNet.instance.IsServer();

        public object BoxedValue
        {
            get => _boxedValue;
            set => _boxedValue = value;
        }
    }
}
