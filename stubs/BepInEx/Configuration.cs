// Stand-in for BepInEx's configuration: a .cfg file of [Section] key = value lines, typed entries with defaults,
// acceptable values, SettingChanged events and keyboard shortcuts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition o) => o != null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract partial class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }
    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// The bounds are not checked in this stub, whereas BepInEx throws ArgumentException when
        /// minValue is not lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; } public T MaxValue { get; }
        public override object Clamp(object value) { var v = (T)value; if (v.CompareTo(MinValue) < 0) return MinValue; if (v.CompareTo(MaxValue) > 0) return MaxValue; return v; }
        public override bool IsValid(object value) => value is T v && v.CompareTo(MinValue) >= 0 && v.CompareTo(MaxValue) <= 0;
        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }
    public partial class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// This stub accepts a null or empty list, whereas BepInEx throws in this constructor for
        /// either.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T)) { AcceptableValues = acceptableValues; }
        public virtual T[] AcceptableValues { get; }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => v.ToString()));
    }

    public partial class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0]; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract partial class ConfigEntryBase
    {
        /// <summary>
        /// The acceptable values' type is not compared with settingType in this stub, whereas
        /// BepInEx throws ArgumentException when they differ.
        /// </summary>
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        { ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = configDescription ?? ConfigDescription.Empty; }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        /// <summary>
        /// A value that cannot be converted is dropped silently here, leaving the old value,
        /// whereas BepInEx logs a warning naming the setting and the value.
        /// </summary>
        public void SetSerializedValue(string value) { try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); } catch (Exception) { } }
        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription) : base(configFile, definition, typeof(T), defaultValue, configDescription)
        { configFile.SettingChanged += (s, e) => { if (e.ChangedSetting == this) SettingChanged?.Invoke(s, e); }; _typedValue = defaultValue; }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _typedValue;
            set { value = ClampValue(value); if (Equals(_typedValue, value)) return; _typedValue = value; OnSettingChanged(this); }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed partial class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public partial class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath; OwnerMetadata = ownerMetadata;
            if (File.Exists(configPath)) Reload(); else if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public BepInPlugin OwnerMetadata { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;
        public event EventHandler ConfigSaved;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        /// <summary>
        /// Any T can be bound in this stub, whereas BepInEx throws ArgumentException for a type
        /// TomlTypeConverter cannot convert.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_orphans.TryGetValue(definition, out var raw)) { entry.SetSerializedValue(raw); _orphans.Remove(definition); }
            if (SaveOnConfigSet) Save();
            return entry;
        }
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);
        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry) { entry = _entries.TryGetValue(key, out var e) ? e as ConfigEntry<T> : null; return entry != null; }

        public void Reload()
        {
            _orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value); else _orphans[def] = value;
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (var w = new StreamWriter(ConfigFilePath, false))
            {
                if (OwnerMetadata != null) w.WriteLine("## Settings file was created by plugin " + OwnerMetadata.Name + " v" + OwnerMetadata.Version + "\n## Plugin GUID: " + OwnerMetadata.GUID + "\n");
                var all = _entries.Select(e => new { e.Key, Value = e.Value.GetSerializedValue(), Entry = e.Value }).Concat(_orphans.Select(o => new { o.Key, o.Value, Entry = (ConfigEntryBase)null }));
                foreach (var group in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key))
                {
                    w.WriteLine("[" + group.Key + "]\n");
                    foreach (var x in group)
                    {
                        if (x.Entry != null)
                        {
                            if (!string.IsNullOrEmpty(x.Entry.Description.Description)) w.WriteLine("## " + x.Entry.Description.Description.Replace("\n", "\n## "));
                            w.WriteLine("# Setting type: " + x.Entry.SettingType.Name);
                            w.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(x.Entry.DefaultValue, x.Entry.SettingType));
                            if (x.Entry.Description.AcceptableValues != null) w.WriteLine(x.Entry.Description.AcceptableValues.ToDescriptionString());
                        }
                        w.WriteLine(x.Key.Key + " = " + x.Value + "\n");
                    }
                }
            }
            ConfigSaved?.Invoke(this, EventArgs.Empty);
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] { get => _entries[key]; set => throw new InvalidOperationException("Directly setting a config entry is not supported"); }
        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];
        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ICollection<ConfigEntryBase> Values => _entries.Values;
        public int Count => _entries.Count;
        public bool IsReadOnly => false;
        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => _entries.ContainsKey(item.Key);
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) => _entries.TryGetValue(key, out value);
        public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new InvalidOperationException("Directly adding a config entry is not supported");
        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Add(item.Key, item.Value);
        public bool Remove(ConfigDefinition key) => _entries.Remove(key);
        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => _entries.Remove(item.Key);
        public void Clear() => _entries.Clear();
        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int index) => ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)_entries).CopyTo(array, index);
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] _allKeys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { _allKeys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray(); }
        public KeyCode MainKey => _allKeys != null && _allKeys.Length > 0 ? _allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => _allKeys?.Skip(1) ?? Enumerable.Empty<KeyCode>();
        /// <summary>
        /// Other modifier keys held at the same time do not block the shortcut in this stub. In
        /// BepInEx, holding a modifier that is not part of the shortcut makes IsDown, IsPressed and
        /// IsUp return false.
        /// </summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && Modifiers.All(Input.GetKey);
        public string Serialize() => _allKeys == null || _allKeys.Length == 0 ? "None" : string.Join(" + ", _allKeys.Select(k => k.ToString()));
        public static KeyboardShortcut Deserialize(string str)
        {
            try { var keys = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s)).ToArray(); return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray()); }
            catch (Exception) { return Empty; }
        }
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", _allKeys.Reverse().Select(k => k.ToString()));
        public override bool Equals(object o) => o is KeyboardShortcut k && MainKey == k.MainKey && Modifiers.SequenceEqual(k.Modifiers);
        public override int GetHashCode() => MainKey == KeyCode.None ? 0 : _allKeys.Aggregate(0, (h, k) => h * 31 + (int)k);
    }

    public static partial class TomlTypeConverter
    {
        /// <summary>
        /// An unsupported type falls back to ToString here and to Convert.ChangeType in
        /// ConvertToValue, whereas BepInEx throws for a type with no registered converter.
        /// </summary>
        public static string ConvertToString(object value, Type valueType)
        {
            if (value == null) return "";
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (valueType == typeof(bool)) return value.ToString().ToLowerInvariant();
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            if (valueType == typeof(Color)) { var c = (Color)value; return ColorUtility.ToHtmlStringRGBA(c); }
            if (valueType == typeof(Vector2)) { var v = (Vector2)value; return string.Format(CultureInfo.InvariantCulture, "{{\"x\":{0},\"y\":{1}}}", v.x, v.y); }
            if (valueType == typeof(Vector3)) { var v = (Vector3)value; return string.Format(CultureInfo.InvariantCulture, "{{\"x\":{0},\"y\":{1},\"z\":{2}}}", v.x, v.y, v.z); }
            return value.ToString();
        }
        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return value;
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType == typeof(Color)) return ColorUtility.TryParseHtmlString("#" + value.TrimStart('#'), out Color c) ? c : Color.white;
            if (valueType == typeof(Vector2) || valueType == typeof(Vector3))
            {
                var nums = System.Text.RegularExpressions.Regex.Matches(value, @"-?[0-9.eE+-]+").Cast<System.Text.RegularExpressions.Match>().Select(m => float.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();
                if (valueType == typeof(Vector2)) return new Vector2(nums[0], nums[1]);
                return new Vector3(nums[0], nums[1], nums[2]);
            }
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }
}
