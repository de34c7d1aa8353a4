/*
 * Wrappers pairing a configuration value with an optional local base value. AssignLocalValue
 * writes straight to the live value when there is nothing held locally, and otherwise stores the
 * value in LocalBaseValue, leaving the live value untouched. SyncedConfigEntry reads and writes
 * through a BepInEx ConfigEntry; CustomSyncedValue stores a boxed value in its base class and
 * chooses by localIsOwner.
 */
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync;

[PublicAPI]
internal abstract class OwnConfigEntryBase
{
    public bool SynchronizedConfig = true;

    /// <summary>
    /// When null, AssignLocalValue on SyncedConfigEntry writes to the entry itself; when set,
    /// assignments replace this value instead.
    /// </summary>
    public object? LocalBaseValue;

    public abstract ConfigEntryBase BaseConfig { get; }
}

[PublicAPI]
internal class SyncedConfigEntry<T> : OwnConfigEntryBase
{
    public readonly ConfigEntry<T> SourceConfig;

    public override ConfigEntryBase BaseConfig => SourceConfig;

    public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
    {
        this.SourceConfig = sourceConfig;
    }

    public T Value
    {
        get => SourceConfig.Value;
        set => SourceConfig.Value = value;
    }

    public void AssignLocalValue(T value)
    {
        if (LocalBaseValue is null)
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
        // The cast fails if BoxedValue holds something not of type T.
        get => (T)BoxedValue;
        set => BoxedValue = value!;
    }

    public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default!, int priority = 0) : base(configSync, identifier, typeof(T), priority)
    {
        Value = value;
    }

    public void AssignLocalValue(T value)
    {
        // When localIsOwner is false, the value goes to LocalBaseValue and Value is left as it is.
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
