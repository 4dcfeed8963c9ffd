/*
 * Runs the outlined/gradient text effect end to end through Program.Run and checks its menu and
 * dialog text, its properties and rules, the settings it reads and the pixels it writes. Run saves
 * a grey input image and passes its path, an output path and name=value settings to Program.Run.
 * It returns the output bitmap, the effect, its property collection and what was printed. Draw
 * puts a fixed glyph, font and size before each test's own settings. Pixel tests then sample
 * points inside, on the edge of, or outside that glyph's box, and compare colours with a
 * tolerance.
 */
using System.Drawing;
using System.Drawing.Text;
using System.Reflection;
using BBOutlinedGradientTextEffect;
using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using Xunit;
using static BBOutlinedGradientTextEffect.BBOutlinedGradientTextEffectPlugin;

// Each test runs the start on a 300×200 grey canvas; Draw writes ■ in DejaVu Sans at 100 px, at 112-190 × 70-149.
public class EffectTests
{
    /// <summary>
    /// The canvas colour, which tests that keep the background expect to find again outside the
    /// text.
    /// </summary>
    private static readonly Color Grey = Color.FromArgb(128, 128, 128);
    /// <summary>
    /// Made once for the class; every image written in it gets a new GUID name, so tests never
    /// share a path.
    /// </summary>
    private static readonly string Folder = Directory.CreateTempSubdirectory("bbogt-").FullName;

    [Fact]
    public void MenuEntryShowsSubmenuNameIconAndSupportInfo()
    {
        // The \n means the support info must be printed on the line straight after the menu entry.
        Assert.Contains("Menu: Effects > Text Formations > Outlined / Gradient Text (icon 16x16)\nSupport info: Outlined / Gradient Text 6.0 by ElvoZa, Copyright ©2022 by ElvoZa", Run().Printed);
    }

    [Fact]
    public void DialogShowsTitleHelpTabsAndControlsAsTheEffectSetsThem()
    {
        // These two settings let the printed current values of the join and fill lists be checked
        // below as display names.
        string printed = Run("outlineJoinStyle=FillOptionMiterOrBevel", "solidFillStyle=FillOptionTransparent").Printed;
        Assert.Contains("Dialog: \"ElvoZa's Outlined/Gradient Text v6.0\"\nHelp (PlainText): \"Outlined / Gradient text v6.0\\nCopyright ©2022 by ElvoZa", printed);
        // Keeps only lines indented by two spaces and takes the text before the first colon: a tab
        // header or a property name. This checks the tabs and the order of controls in them, e.g.
        // Zoom and Mirror under Solid Fill.
        Assert.Equal(
            "Tab \"Text\" text2Render fontName bold ital fontSize retainBg Tab \"Outline\" outlineColor outlineSize outlineJoinStyle Tab \"Solid Fill\" solidFillStyle solidFillColor Zoom Mirror Tab \"Gradient Fill\" gradientAngle gradientFromColor gradientToColor gradientOption",
            string.Join(' ', printed.Split('\n').Where(line => line.StartsWith("  ")).Select(line => line.Trim().Split(':')[0])));
        Assert.All(
            new[] { "text2Render: TextBox", "fontSize: Slider, caption \"\\r\\nFont size\"", "outlineColor: ColorWheel", "gradientAngle: AngleChooser", "value \"Miter or Bevel\"", "value \"Transparent (cutout)\"" },
            expected => Assert.Contains(expected, printed));
    }

    [Fact]
    public void FontListHoldsTheInstalledFamiliesSortedWithArialElseTheFirstChosen()
    {
        var fonts = (StaticListChoiceProperty)Run().Props[PropertyNames.fontName];
        // Built as GetGdiFontMap builds it, then sorted, so the choices must be sorted with no
        // duplicates.
        string[] expected = new InstalledFontCollection().Families.Select(family => family.Name).Distinct().Order().ToArray();
        Assert.Equal(expected, fonts.ValueChoices);
        // Arial is the default only where it is installed; otherwise the alphabetically first
        // family is.
        Assert.Equal(expected.Contains("Arial") ? "Arial" : expected[0], fonts.Value);
    }

    [Fact]
    public void ScaleAndMirrorFollowTheClipboardFillAndColorTheCutout()
    {
        PropertyCollection props = Run().Props;
        // Reads the flags in the order Zoom, Mirror, solid fill colour, fresh each time, because
        // the rules change them on ValueChanged.
        bool[] ReadOnly() => new[] { PropertyNames.Zoom, PropertyNames.Mirror, PropertyNames.solidFillColor }.Select(name => props[name].ReadOnly).ToArray();
        Assert.Equal([true, true, false], ReadOnly());
        props[PropertyNames.solidFillStyle].Value = solidFillStyleOptions.FillOptionClipboard;
        Assert.Equal([false, false, false], ReadOnly());
        // A cutout uses no colour, so the colour locks along with scale and mirror.
        props[PropertyNames.solidFillStyle].Value = solidFillStyleOptions.FillOptionTransparent;
        Assert.Equal([true, true, true], ReadOnly());
    }

    [Fact]
    public void SettingsGivenToTheStartAreWhatOnSetTokenReads()
    {
        var effect = Run(
            "text2Render=Hi", "fontName=DejaVu Serif", "ital=true", "fontSize=40", "outlineColor=0x123456", "outlineJoinStyle=FillOptionBevel",
            "solidFillStyle=FillOptionClipboard", "Zoom=2.5", "--clipboard", ClipboardImage()).Effect;
        // The field types are the effect's own: the join style is a byte (Bevel is 3), the colour
        // a ColorBgra, and Zoom the float field zoom.
        Assert.Equal(
            new object[] { "Hi", "DejaVu Serif", true, 40, ColorBgra.FromOpaqueInt32(0x123456), (byte)3, 2.5f },
            new[] { "text2Render", "fontName", "ital", "fontSize", "outlineColor", "outlineJoinStyle", "zoom" }.Select(name => Field(effect, name)));
        Assert.NotNull(Field(effect, "clipboardBitmapSource"));
    }

    [Fact]
    public void TheFillTabLastShownPicksGradientOrSolidAndTheOtherTabsKeepIt()
    {
        var (_, effect, props, _) = Run("TabContainer=3");
        // Each case depends on the one before. Tabs 0 and 1 leave the flag as it was, tab 2 clears
        // it and tab 3 sets it. So, starting from tab 3, the order 3, 0, 2, 1 gives true, true,
        // false, false.
        foreach (var (tab, gradient) in new[] { (3, true), (0, true), (2, false), (1, false) })
        {
            props[PropertyNames.TabContainer].Value = new TabContainerState(tab);
            effect.SetToken(new PropertyBasedEffectConfigToken(props));
            Assert.Equal(gradient, Field(effect, "makeGradient"));
        }
    }

    [Fact]
    public void SolidTextIsDrawnInItsFontBoldItalicsAndSizeCentred()
    {
        // A thin l with no bold or outline makes size, slant and weight easy to see in the ink
        // box; it relies on this later text2Render replacing Draw's ■.
        Rectangle Ink(params string[] settings) => InkBounds(Draw(["text2Render=l", "bold=false", "outlineSize=0", .. settings]));
        Rectangle plain = Ink();
        // Left + Right is twice the horizontal centre, so 298 to 302 means centred on x = 150
        // within a pixel; the vertical centre gets the looser range 90 to 110.
        Assert.InRange(plain.Left + plain.Right, 298, 302);
        Assert.InRange(plain.Top + plain.Bottom, 180, 220);
        // (150, 110) lies inside the default ■, so it shows the fill colour.
        AssertColor(Color.Lime, Draw("solidFillColor=0x00FF00").GetPixel(150, 110));
        Assert.True(Ink("bold=true").Width > plain.Width);
        // A slanted thin stroke spreads sideways, so the italic box is more than twice as wide.
        Assert.True(Ink("ital=true").Width > 2 * plain.Width);
        Assert.InRange(Ink("fontSize=50").Height, plain.Height / 2 - 2, plain.Height / 2 + 2);
        Assert.NotEqual(plain, Ink("fontName=DejaVu Serif"));
    }

    [Theory]
    [InlineData("FillOptionDefault", 16, true)]
    [InlineData("FillOptionMiter", 16, true)]
    [InlineData("FillOptionRound", 16, false)]
    [InlineData("FillOptionBevel", 16, false)]
    [InlineData("FillOptionRound", 0, true)]
    public void OutlineStrokesTheEdgesInItsWidthColourAndJoin(string join, int width, bool sharpCorner)
    {
        Bitmap output = Draw($"outlineSize={width}", "outlineColor=0xFF0000", $"outlineJoinStyle={join}");
        // x = 113 is one pixel inside the square's left edge at 112: red from the stroke if there
        // is one, else the default white fill.
        AssertColor(width > 0 ? Color.Red : Color.White, output.GetPixel(113, 110));
        // Steps diagonally out from the top-left corner by half the width. For 16 that is (105,
        // 63), which only a mitred corner covers, so Default behaves as Miter. For 0 it is (113,
        // 71), inside the square, hence true.
        Assert.Equal(sharpCorner, output.GetPixel(113 - width / 2, 71 - width / 2).A > 128);
    }

    [Fact]
    public void TransparentFillCutsTheLettersOutOfTheRetainedBackground()
    {
        Bitmap output = Draw("solidFillStyle=FillOptionTransparent", "retainBg=true");
        // Inside the letters the fill removes even the retained grey.
        Assert.Equal(0, output.GetPixel(150, 110).A);
        // The outline still surrounds the hole, here in its default black.
        AssertColor(Color.Black, output.GetPixel(113, 110));
        AssertColor(Grey, output.GetPixel(5, 5));
    }

    [Fact]
    public void ClipboardImageFillsFromTheTextsTopLeftScaledAndMirroredElseTheSolidColor()
    {
        // Samples x = 115, 124 and 137 on row 110, about 3, 12 and 25 px past the text's left
        // edge. Each is coded R (little blue), B (little red) or W.
        string Samples(params string[] settings)
        {
            Bitmap output = Draw(["solidFillStyle=FillOptionClipboard", "Zoom=2", "outlineSize=0", .. settings]);
            return string.Concat(new[] { 115, 124, 137 }.Select(x => output.GetPixel(x, 110)).Select(c => c.B < 100 ? 'R' : c.R < 100 ? 'B' : 'W'));
        }

        // Zoom 2 makes 20 px tiles, each with 10 px blue then 10 px red. So 3 is blue and 12 is
        // red. 25 is 5 px into the second tile: blue, or red when mirroring flips that tile.
        Assert.Equal("BRR", Samples("Mirror=true", "--clipboard", ClipboardImage()));
        Assert.Equal("BRB", Samples("--clipboard", ClipboardImage()));
        // With no clipboard image the fill falls back to the default white.
        Assert.Equal("WWW", Samples());
    }

    [Theory]
    [InlineData(-90, 0, 1, true, 128)]
    [InlineData(0, 1, 0, false, 188)]
    public void GradientRunsAcrossTheTextFromItsAngleInStandardRgbOrLinearLight(double angle, int x, int y, bool standardRgb, int middle)
    {
        Bitmap output = Draw("TabContainer=3", $"gradientAngle={angle}", "gradientFromColor=0xFF0000", "gradientToColor=0x0000FF", $"gradientOption={standardRgb}", "outlineSize=0");
        // Samples the centre (151, 110) and 34 px to either side along the gradient's axis:
        // vertical for -90°, horizontal for 0°.
        Color At(int side) => output.GetPixel(151 + side * x * 34, 110 + side * y * 34);
        Assert.True(At(-1).R - At(-1).B > 150 && At(1).B - At(1).R > 150);
        // Halfway from red to blue, standard RGB mixing gives 128 per channel. Linear-light mixing
        // gives half the light, which sRGB encodes as about 0.735 × 255 ≈ 188.
        AssertColor(Color.FromArgb(middle, 0, middle), At(0));
    }

    [Fact]
    public void RetainBackgroundKeepsTheSourceElseTheOutputHoldsOnlyTheText()
    {
        AssertColor(Grey, Draw("retainBg=true").GetPixel(5, 5));
        // Without retainBg the output starts transparent, so untouched pixels have alpha 0.
        Assert.Equal(0, Draw().GetPixel(5, 5).A);
        // Empty text draws nothing, so even the centre keeps the grey.
        AssertColor(Grey, Draw("text2Render=", "retainBg=true").GetPixel(150, 110));
    }

    private static (Bitmap Output, BBOutlinedGradientTextEffectPlugin Effect, PropertyCollection Props, string Printed) Run(params string[] settings)
    {
        string input = NewFile(), output = NewFile();
        var canvas = new Bitmap(300, 200);
        Graphics.FromImage(canvas).Clear(Grey);
        canvas.Save(input);
        var printed = new StringWriter();
        var (effect, props) = Program.Run([input, output, .. settings], printed);
        return (new Bitmap(output), effect, props, printed.ToString());
    }

    /// <summary>
    /// The test's settings come after these defaults, so a test can give one of these names again.
    /// </summary>
    private static Bitmap Draw(params string[] settings) => Run(["text2Render=■", "fontName=DejaVu Sans", "fontSize=100", .. settings]).Output;

    // Blue on its left half, red on its right.
    private static string ClipboardImage()
    {
        string path = NewFile();
        var image = new Bitmap(10, 10);
        Graphics graphics = Graphics.FromImage(image);
        graphics.Clear(Color.Red);
        // Columns 0 to 4 turn blue and 5 to 9 stay red, so at Zoom=2 each half becomes 10 px.
        graphics.FillRectangle(Brushes.Blue, 0, 0, 5, 10);
        image.Save(path);
        return path;
    }

    private static string NewFile() => Path.Combine(Folder, Guid.NewGuid() + ".png");

    /// <summary>
    /// Reads a private instance field by name; a missing field makes the ! dereference throw rather
    /// than return null.
    /// </summary>
    private static object? Field(object effect, string name) => effect.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(effect);

    private static Rectangle InkBounds(Bitmap output)
    {
        // Walks all 300 × 200 pixels row by row (i = y·300 + x, e.g. 21112 is (112, 70)), counting
        // alpha over 128 as ink.
        var ink = Enumerable.Range(0, 60000).Where(i => output.GetPixel(i % 300, i / 300).A > 128).ToArray();
        // Indices ascend, so the first and last give the top and bottom rows, while x needs a min
        // and a max. The +1 makes right and bottom exclusive. With no ink at all, Min throws.
        return Rectangle.FromLTRB(ink.Min(i => i % 300), ink[0] / 300, ink.Max(i => i % 300) + 1, ink[^1] / 300 + 1);
    }

    /// <summary>
    /// Sums the absolute R, G and B differences and allows 24 in total; alpha is not compared.
    /// </summary>
    private static void AssertColor(Color expected, Color actual) =>
        Assert.True(Math.Abs(expected.R - actual.R) + Math.Abs(expected.G - actual.G) + Math.Abs(expected.B - actual.B) <= 24, $"expected {expected}, was {actual}");
}
