// Stand-in for Paint.NET 5's dialog description: tabs, controls, control types, captions, value names.
namespace PaintDotNet.IndirectUI;

using PaintDotNet.PropertySystem;

public enum ControlInfoPropertyNames
{
    DisplayName,
    Description,
    ShowResetButton,
    UseExternalBorder,
    ShowHeaderLine,
    SliderLargeChange,
    SliderSmallChange,
    UpDownIncrement,
    DecimalPlaces,
    ShowUpDown,
    WindowTitle,
    WindowHelpContentType,
    WindowHelpContent,
}

public enum PropertyControlType
{
    TextBox,
    CheckBox,
    Slider,
    DropDown,
    ColorWheel,
    AngleChooser,
}

public enum WindowHelpContentType
{
    None,
    PlainText,
}

public record TabContainerState(int SelectedTabIndex);

public sealed class TabContainerStateProperty(object name) : Property<TabContainerState>(name, new TabContainerState(0));

public abstract class ControlInfo
{
    public List<ControlInfo> Children { get; } = new();

    public void AddChildControl(ControlInfo control) => this.Children.Add(control);

    public PropertyControlInfo FindControlForPropertyName(object propertyName) =>
        this.SelfAndDescendants().OfType<PropertyControlInfo>().First(control => control.Property.Name == propertyName.ToString());

    public void SetPropertyControlValue(object propertyName, ControlInfoPropertyNames controlPropertyName, object value) =>
        this.FindControlForPropertyName(propertyName).ControlProperties[controlPropertyName] = value;

    public void SetPropertyControlType(object propertyName, PropertyControlType controlType) =>
        this.FindControlForPropertyName(propertyName).ControlType = controlType;

    private IEnumerable<ControlInfo> SelfAndDescendants() => this.Children.SelectMany(child => child.SelfAndDescendants()).Prepend(this);
}

public sealed class PanelControlInfo : ControlInfo
{
}

public sealed class TabPageControlInfo : ControlInfo
{
    public string Text { get; set; } = "";
}

/// <summary>
/// The tab-state property is ignored in this stub, so the selected tab index stored there changes
/// nothing, whereas Paint.NET's tab container shows the tab it names.
/// </summary>
public sealed class TabContainerControlInfo(Property tabContainerStateProperty) : ControlInfo
{
    public void AddTab(TabPageControlInfo tab) => this.AddChildControl(tab);
}

public sealed class PropertyControlInfo : ControlInfo
{
    private PropertyControlInfo(Property property)
    {
        this.Property = property;
        this.ControlType = property switch
        {
            StringProperty => PropertyControlType.TextBox,
            BooleanProperty => PropertyControlType.CheckBox,
            StaticListChoiceProperty => PropertyControlType.DropDown,
            _ => PropertyControlType.Slider,
        };
        this.ControlProperties[ControlInfoPropertyNames.DisplayName] = property.Name;
        this.ControlProperties[ControlInfoPropertyNames.Description] = "";
    }

    public Property Property { get; }
    public PropertyControlType ControlType { get; set; }
    public Dictionary<ControlInfoPropertyNames, object> ControlProperties { get; } = new();
    public Dictionary<object, string> ValueDisplayNames { get; } = new();

    public static PropertyControlInfo CreateFor(Property property) => new(property);

    public void SetValueDisplayName(object value, string displayName) => this.ValueDisplayNames[value] = displayName;
}
