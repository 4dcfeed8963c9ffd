// The start, doing Paint.NET's part: shows the effect's menu entry and dialog, applies settings and runs it.
using System.ComponentModel.Design;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using BBOutlinedGradientTextEffect;
using PaintDotNet;
using PaintDotNet.AppModel;
using PaintDotNet.Clipboard;
using PaintDotNet.Direct2D1;
using PaintDotNet.DirectWrite;
using PaintDotNet.Drawing;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using PaintDotNet.Rendering;

public static class Program
{
    public static void Main(string[] args) => Run(args, Console.Out);

    /// <summary>
    /// args[0] is the source image and args[1] the output path. Any argument holding '=' sets the
    /// property named before it, and "--clipboard" takes the next argument as an image path. The
    /// effect and its properties are returned so a caller can inspect them after the draw.
    /// </summary>
    public static (BBOutlinedGradientTextEffectPlugin Effect, PropertyCollection Props) Run(string[] args, TextWriter output)
    {
        var clipboard = new ClipboardService();
        var dwFactory = new DirectWriteFactory();
        var services = new ServiceContainer();
        services.AddService(typeof(IDirectWriteFactory), dwFactory);
        services.AddService(typeof(IClipboardService), clipboard);

        var effect = new BBOutlinedGradientTextEffectPlugin { Services = services };
        // The support-info type comes from the plugin's PluginSupportInfo attribute and is built
        // through its parameterless constructor; a plugin without that attribute fails here with a
        // NullReferenceException.
        var info = (IPluginSupportInfo)Activator.CreateInstance(effect.GetType().GetCustomAttribute<PluginSupportInfoAttribute>()!.Type)!;
        output.WriteLine($"Menu: Effects > {effect.SubMenuName} > {effect.Name} (icon {effect.Image.Width}x{effect.Image.Height})");
        output.WriteLine($"Support info: {info.DisplayName} {info.Version} by {info.Author}, {info.Copyright}, {info.WebsiteUri}");

        PropertyCollection props = effect.CreatePropertyCollection();
        // Settings from the arguments are applied only when the effect is configurable; otherwise
        // the default properties go to the token unchanged.
        if (effect.Options.IsConfigurable)
        {
            ControlInfo dialog = effect.CreateConfigUI(props);
            PropertyCollection window = effect.CreateConfigUIWindowProperties();
            foreach (string setting in args.Where(arg => arg.Contains('=')))
            {
                // Splitting at the first '=' keeps any later ones in the value, so "Text=a=b" sets
                // Text to "a=b".
                string[] pair = setting.Split('=', 2);
                Property property = props[pair[0]];
                property.Value = property switch
                {
                    BooleanProperty => bool.Parse(pair[1]),
                    Int32Property => Convert.ToInt32(pair[1], pair[1].StartsWith("0x") ? 16 : 10),
                    DoubleProperty => double.Parse(pair[1], CultureInfo.InvariantCulture),
                    StaticListChoiceProperty choice => choice.ValueChoices.FirstOrDefault(value => value.ToString() == pair[1])
                        ?? throw new ArgumentException($"{pair[0]} is one of: {string.Join(", ", choice.ValueChoices)}"),
                    TabContainerStateProperty => new TabContainerState(int.Parse(pair[1])),
                    _ => pair[1],
                };
            }

            output.WriteLine($"Dialog: {Quote(window[ControlInfoPropertyNames.WindowTitle].Value)}");
            output.WriteLine($"Help ({window[ControlInfoPropertyNames.WindowHelpContentType].Value}): {Quote(window[ControlInfoPropertyNames.WindowHelpContent].Value)}");
            Print(dialog, "", output);
        }

        // Without the flag the clipboard is set to null; if the flag is the last argument, reading
        // the next one throws IndexOutOfRangeException.
        int clipboardArg = Array.IndexOf(args, "--clipboard");
        clipboard.Bitmap = clipboardArg < 0 ? null : new GdipBitmap(new Bitmap(args[clipboardArg + 1]));

        using var source = new Bitmap(args[0]);
        using var result = new Bitmap(source.Width, source.Height);
        effect.Environment = new EffectEnvironment(new GdipBitmap(source), new EffectSelection(new RectInt32(0, 0, source.Width, source.Height)), new Direct2DFactory(), dwFactory);
        effect.SetToken(new PropertyBasedEffectConfigToken(props));
        // Disposing the context releases its Graphics on the result before the bitmap is saved.
        using (var deviceContext = new DeviceContext(result))
        {
            effect.Draw(deviceContext);
        }

        result.Save(args[1]);
        return (effect, props);
    }

    /// <summary>
    /// Walks the control tree depth-first, writing a line for each tab page and each property
    /// control; other controls only pass on to their children.
    /// </summary>
    private static void Print(ControlInfo control, string indent, TextWriter output)
    {
        if (control is TabPageControlInfo tab)
        {
            output.WriteLine($"{indent}Tab {Quote(tab.Text.Trim())}");
        }
        else if (control is PropertyControlInfo item)
        {
            object value = item.Property.Value!;
            // A display name set for the value wins. Otherwise colour wheels show at least six hex
            // digits, so 255 prints as 0x0000FF, and other values use the invariant culture, so
            // 0.5 prints as 0.5 on any machine.
            string shown = item.ValueDisplayNames.GetValueOrDefault(value) ?? (item.ControlType == PropertyControlType.ColorWheel ? $"0x{value:X6}" : Convert.ToString(value, CultureInfo.InvariantCulture)!);
            output.WriteLine($"{indent}{item.Property.Name}: {item.ControlType}, caption {Quote(item.ControlProperties[ControlInfoPropertyNames.DisplayName])}, "
                + $"description {Quote(item.ControlProperties[ControlInfoPropertyNames.Description])}, value {Quote(shown)}{(item.Property.ReadOnly ? ", read-only" : "")}");
        }

        foreach (ControlInfo child in control.Children)
        {
            // Children of a panel stay at its indent, while those of any other control go two
            // spaces deeper, so property lines sit under their tab.
            Print(child, control is PanelControlInfo ? indent : indent + "  ", output);
        }
    }

    /// <summary>
    /// Line breaks are escaped so each entry stays on one output line; a null text gives an empty
    /// pair of quotes.
    /// </summary>
    private static string Quote(object? text) => $"\"{text}\"".Replace("\r", "\\r").Replace("\n", "\\n");
}
