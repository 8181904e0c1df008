// Stand-in for BepInEx.Configuration: settings are bound and kept in memory only (no .cfg file);
// a host changes one by "Section.Key" and the text of the new value.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BepInEx.Configuration;

/// <summary>Where a setting sits: its section and key.</summary>
public sealed record ConfigDefinition(string Section, string Key)
{
    public override string ToString() => Section + "." + Key;
}

/// <summary>A setting's help text, the values it accepts and free tags for setting screens.</summary>
public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
    {
        Description = description;
        AcceptableValues = acceptableValues;
        Tags = tags ?? Array.Empty<object>();
    }

    public string Description { get; }

    public AcceptableValueBase? AcceptableValues { get; }

    public object[] Tags { get; }
}

/// <summary>The values a setting accepts; a value outside them is brought into them.</summary>
public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType) => ValueType = valueType;

    public Type ValueType { get; }

    public abstract object Clamp(object value);
}

/// <summary>Accepts the values from MinValue to MaxValue, both included.</summary>
public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }

    public T MaxValue { get; }

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0)
        {
            return MinValue;
        }
        return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}

/// <summary>One bound setting, whatever its type.</summary>
public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigDefinition definition, Type settingType, object? defaultValue, ConfigDescription description)
    {
        Definition = definition;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description;
    }

    public ConfigDefinition Definition { get; }

    public Type SettingType { get; }

    public object? DefaultValue { get; }

    public ConfigDescription Description { get; }

    public abstract object? BoxedValue { get; set; }

    /// <summary>Raised after the value changed to a different one.</summary>
    public event EventHandler? SettingChanged;

    protected void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(definition, typeof(T), defaultValue, description)
    {
        _value = Clamp(defaultValue);
    }

    /// <summary>Setting a different value (after clamping) raises SettingChanged.</summary>
    public T Value
    {
        get => _value;
        set
        {
            T clamped = Clamp(value);
            if (EqualityComparer<T>.Default.Equals(_value, clamped))
            {
                return;
            }
            _value = clamped;
            OnSettingChanged();
        }
    }

    public override object? BoxedValue
    {
        get => Value;
        set => Value = (T)value!;
    }

    private T Clamp(T value)
        => Description.AcceptableValues is { } acceptable && value is not null ? (T)acceptable.Clamp(value) : value;
}

/// <summary>A plug-in's settings, held in memory.</summary>
public class ConfigFile
{
    private readonly List<ConfigEntryBase> _entries = new();

    /// <summary>Every bound setting, in binding order.</summary>
    public IReadOnlyList<ConfigEntryBase> Entries => _entries;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        => Bind(section, key, defaultValue, new ConfigDescription(description));

    /// <summary>Binding the same section and key again returns the entry bound first.</summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
    {
        ConfigDefinition definition = new(section, key);
        if (Find(definition.ToString()) is { } existing)
        {
            return existing as ConfigEntry<T>
                ?? throw new ArgumentException($"{definition} is already bound as {existing.SettingType.Name}");
        }
        ConfigEntry<T> entry = new(definition, defaultValue, configDescription ?? new ConfigDescription(""));
        _entries.Add(entry);
        return entry;
    }

    /// <summary>The entry named "Section.Key" (any letter case), or null.</summary>
    public ConfigEntryBase? Find(string sectionDotKey)
        => _entries.Find(e => string.Equals(e.Definition.ToString(), sectionDotKey, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Sets the entry named "Section.Key" from text: true/false, a number, or an enum name (any
    /// letter case). False when there is no such entry or the text does not fit its type.
    /// </summary>
    public bool TrySet(string sectionDotKey, string text)
    {
        ConfigEntryBase? entry = Find(sectionDotKey);
        if (entry == null || !TryParse(entry.SettingType, text.Trim(), out object? value))
        {
            return false;
        }
        entry.BoxedValue = value;
        return true;
    }

    private static bool TryParse(Type type, string text, out object? value)
    {
        value = null;
        if (type.IsEnum)
        {
            return Enum.TryParse(type, text, true, out value) && Enum.IsDefined(type, value!);
        }
        try
        {
            value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException)
        {
            return false;
        }
    }
}
