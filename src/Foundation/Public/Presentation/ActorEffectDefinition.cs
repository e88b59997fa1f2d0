using System;

namespace PRIRONOR.Foundation.Public.Presentation;

/// <summary>
/// Data contract for one selectable badge. Definitions name authoritative engine statuses or an owning
/// mod's integer signal. The foundation intentionally does not know whether the family is engagement,
/// barrier, healing or counter; calling mods classify their own effects before supplying data.
/// </summary>
public sealed class ActorEffectDefinition
{
    public readonly string Id;
    public readonly string IconId;
    public readonly string SignalKey;
    public readonly int Priority;
    public readonly bool NativeStagger;
    public readonly string[] StatusNames;
    public string VariantIconId { get; private set; }
    public string VariantSignalKey { get; private set; }
    public int VariantMinimum { get; private set; }

    public string CounterKeyPrefix { get; private set; }
    public int CounterAlertFrom { get; private set; }

    /// <summary>
    /// Mutates this instance and returns it, so it can be chained after the constructor.
    /// </summary>
    public ActorEffectDefinition WithPlayerCounter(string keyPrefix, int alertFrom) {
        CounterKeyPrefix = keyPrefix; CounterAlertFrom = alertFrom; return this;
    }

    /// <summary>
    /// Selects another icon from a higher integer signal. Thresholds belong to the owning rule;
    /// the foundation only selects.
    /// </summary>
    public ActorEffectDefinition WithVariant(string iconId, string integerSignalKey, int minimum)
    {
        VariantIconId = iconId;
        VariantSignalKey = integerSignalKey;
        VariantMinimum = minimum;
        return this;
    }

    public ActorEffectDefinition(string id, string iconId, int priority, string[] statusNames,
        string signalKey = null, bool nativeStagger = false)
    {
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(iconId))
            throw new ArgumentException("Effect badge requires an id and icon.");
        Id = id;
        IconId = iconId;
        Priority = priority;
        // The caller's array is copied so later changes to it do not alter this definition; null
        // becomes empty.
        StatusNames = statusNames != null ? (string[])statusNames.Clone() : Array.Empty<string>();
        SignalKey = signalKey;
        NativeStagger = nativeStagger;
        // A badge needs at least one source: a status name, a signal key or native stagger.
        if (StatusNames.Length == 0 && string.IsNullOrEmpty(SignalKey) && !NativeStagger)
            throw new ArgumentException("Effect badge requires an authoritative source.");
    }
}
