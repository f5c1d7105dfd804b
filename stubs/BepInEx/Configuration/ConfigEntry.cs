// Stand-in for the loader's config entries (BepInEx.Configuration.ConfigEntry<T>, ConfigEntryBase,
// ConfigDefinition): a typed value that saves its file and raises SettingChanged when set.
namespace BepInEx.Configuration;

public sealed record ConfigDefinition(string Section, string Key)
{
    public override string ToString() => Section + "." + Key;
}

public abstract class ConfigEntryBase
{
    private readonly ConfigFile _file;

    protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, string description)
    {
        _file = file;
        Definition = definition;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description ?? "";
    }

    public ConfigDefinition Definition { get; }
    public string Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => TypeConverter.ToText(BoxedValue, SettingType);

    // A value the file holds in a form the type does not read keeps the current value.
    public void SetSerializedValue(string value)
    {
        try
        {
            BoxedValue = TypeConverter.FromText(value, SettingType);
        }
        catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException or OverflowException)
        {
            Logging.Logger.CreateLogSource("Config").LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Value: {value}");
        }
    }

    /// <summary>
    /// This only saves the file. BepInEx also raises the ConfigFile's SettingChanged event and
    /// saves only when SaveOnConfigSet is on.
    /// </summary>
    protected void OnSettingChanged() => _file.Save();
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
        : base(file, definition, typeof(T), defaultValue, description)
    {
        _value = defaultValue;
    }

    public event EventHandler SettingChanged;

    public T Value
    {
        get => _value;
        set
        {
            // No AcceptableValues clamping happens first, unlike in BepInEx.
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            _value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            OnSettingChanged();
        }
    }

    public override object BoxedValue
    {
        get => _value;
        set => Value = (T)value;
    }
}
