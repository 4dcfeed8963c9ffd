// Stand-in for Paint.NET 5's property system: properties hold values; rules set read-only as values change.
namespace PaintDotNet.PropertySystem;

public abstract class Property(object name, object? defaultValue, bool readOnly = false)
{
    public event EventHandler? ValueChanged;

    public string Name { get; } = name.ToString()!;
    public bool ReadOnly { get; set; } = readOnly;

    public object? Value
    {
        get;
        set
        {
            field = value;
            this.ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    } = defaultValue;
}

public class Property<T>(object name, T defaultValue, bool readOnly = false) : Property(name, defaultValue, readOnly)
{
    public new T Value
    {
        get => (T)base.Value!;
        set => base.Value = value;
    }
}

public sealed class StringProperty(object name, string defaultValue, int maxLength) : Property<string>(name, defaultValue);

public sealed class BooleanProperty(object name, bool defaultValue) : Property<bool>(name, defaultValue);

/// <summary>
/// Minimum and maximum are ignored here, as in DoubleProperty, so any value is stored; Paint.NET's
/// scalar properties reject values outside their range.
/// </summary>
public sealed class Int32Property(object name, int defaultValue, int minValue, int maxValue) : Property<int>(name, defaultValue);

public sealed class DoubleProperty(object name, double defaultValue, double minValue, double maxValue) : Property<double>(name, defaultValue);

public sealed class StaticListChoiceProperty(object name, object[] valueChoices, int defaultChoiceIndex, bool readOnly) : Property<object>(name, valueChoices[defaultChoiceIndex], readOnly)
{
    public object[] ValueChoices => valueChoices;

    public static StaticListChoiceProperty CreateForEnum<TEnum>(object name, TEnum defaultValue, bool readOnly)
        where TEnum : struct, Enum
    {
        object[] choices = Enum.GetValues<TEnum>().Cast<object>().ToArray();
        return new StaticListChoiceProperty(name, choices, Array.IndexOf(choices, defaultValue), readOnly);
    }
}

public sealed class PropertyCollection
{
    private readonly Dictionary<string, Property> properties;

    public PropertyCollection(IEnumerable<Property> properties, IEnumerable<PropertyCollectionRule> rules)
    {
        this.properties = properties.ToDictionary(property => property.Name);
        foreach (PropertyCollectionRule rule in rules)
        {
            rule.Bind(this);
        }
    }

    public Property this[object propertyName] => this.properties[propertyName.ToString()!];
}

public abstract class PropertyCollectionRule
{
    protected internal abstract void Bind(PropertyCollection properties);
}

// Keeps the target read-only while the source's value equals the given one, or, inverse, while it differs.
public sealed class ReadOnlyBoundToValueRule<TValue, TProperty>(object targetPropertyName, object sourcePropertyName, TValue valueForReadOnly, bool inverse) : PropertyCollectionRule
    where TProperty : Property
{
    protected internal override void Bind(PropertyCollection properties)
    {
        Property target = properties[targetPropertyName];
        TProperty source = (TProperty)properties[sourcePropertyName];
        void Update() => target.ReadOnly = Equals(source.Value, valueForReadOnly) != inverse;
        source.ValueChanged += (_, _) => Update();
        Update();
    }
}
