// Stand-in for BepInEx.Configuration (plain, written from the plugin's calls; not BepInEx's code). Settings live in memory only.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out object existing))
                return existing as ConfigEntry<T>
                    ?? throw new ArgumentException("Setting " + section + "." + key + " is already bound with another type");
            var entry = new ConfigEntry<T>(defaultValue, configDescription ?? new ConfigDescription(""));
            entries[(section, key)] = entry;
            return entry;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description is kept here, unlike BepInEx, which throws ArgumentNullException
            // for it.
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigEntry<T>
    {
        private T value;

        internal ConfigEntry(T defaultValue, ConfigDescription description)
        {
            Description = description;
            Value = defaultValue;
        }

        public ConfigDescription Description { get; }

        public T Value
        {
            get => value;
            // This setter only clamps the value; BepInEx's entry also ignores an unchanged value
            // and otherwise raises SettingChanged and saves the file.
            set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
    }
}
