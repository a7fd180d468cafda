/*
 * Wraps BepInEx config entries and standalone values so a caller can assign a "local" value that
 * either becomes the live value or is only stored in LocalBaseValue. SyncedConfigEntry decides by
 * whether LocalBaseValue is null. CustomSyncedValue decides by localIsOwner and keeps its value
 * boxed in the base class.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync
{
	[PublicAPI]
	internal abstract class OwnConfigEntryBase
	{
		/// <summary>
		/// The untyped entry, so code that holds only the base type can still reach the BepInEx
		/// entry.
		/// </summary>
		public abstract ConfigEntryBase BaseConfig { get; }
		/// <summary>
		/// Starts null; SyncedConfigEntry.AssignLocalValue treats null as "write straight to the
		/// live entry".
		/// </summary>
		public object LocalBaseValue = null!;
		public bool SynchronizedConfig = true;
	}

	[PublicAPI]
	internal class SyncedConfigEntry<T> : OwnConfigEntryBase
	{
		public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;
		public readonly ConfigEntry<T> SourceConfig;
		public override ConfigEntryBase BaseConfig => SourceConfig;

		public T Value
		{
			get => SourceConfig.Value;
			set => SourceConfig.Value = value;
		}

		public void AssignLocalValue(T value)
		{
			// While LocalBaseValue is null the value goes to SourceConfig; once it is set, only
			// the stored local copy changes and the live entry stays as it is.
			if (LocalBaseValue == null)
			{
				Value = value;
			}
			else
			{
				LocalBaseValue = value;
			}
		}
	}

	[PublicAPI]
	internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
	{
		public T Value
		{
			// The cast must match the typeof(T) given to the base constructor, so the boxed value
			// has to hold a T.
			get => (T)BoxedValue;
			set => BoxedValue = value!;
		}

		public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default!, int priority = 0) : base(configSync, identifier, typeof(T), priority) => Value = value;

		public void AssignLocalValue(T value)
		{
			if (localIsOwner)
			{
				Value = value;
			}
			else
			{
				LocalBaseValue = value;
			}
		}
	}
}
