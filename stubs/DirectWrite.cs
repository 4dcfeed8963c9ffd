// Stand-in for Paint.NET 5's DirectWrite (Linux lacks it): text kept for Direct2DFactory to make System.Drawing paths.
namespace PaintDotNet.DirectWrite;

using System.Drawing.Text;

public enum FontWeight
{
    Normal = 400,
    Bold = 700,
}

public enum FontStyle
{
    Normal,
    Italic = 2,
}

public enum FontStretch
{
    Normal = 5,
}

// In System.Drawing.StringAlignment's order, which they are cast to.
public enum TextAlignment
{
    Leading,
    Center,
    Trailing,
}

public enum ParagraphAlignment
{
    Near,
    Center,
    Far,
}

public interface IFontCollection
{
}

public interface ITextFormat : IDisposable
{
}

public interface ITextLayout : IDisposable
{
    TextAlignment TextAlignment { get; set; }
    ParagraphAlignment ParagraphAlignment { get; set; }
}

public interface IDirectWriteFactory
{
    ITextFormat CreateTextFormat(string fontFamilyName, IFontCollection? fontCollection, FontWeight fontWeight, FontStyle fontStyle, FontStretch fontStretch, float fontSize);

    ITextLayout CreateTextLayout(string text, ITextFormat textFormat, float maxWidth, float maxHeight);
}

public static class DirectWriteFactoryExtensions
{
    public static IEnumerable<string> GetGdiFontMap(this IDirectWriteFactory factory, bool cached) =>
        new InstalledFontCollection().Families.Select(family => family.Name).Distinct();
}

public sealed class DirectWriteFactory : IDirectWriteFactory
{
    /// <summary>
    /// The font collection and stretch are ignored here; DirectWrite's CreateTextFormat uses both
    /// to choose the font.
    /// </summary>
    public ITextFormat CreateTextFormat(string fontFamilyName, IFontCollection? fontCollection, FontWeight fontWeight, FontStyle fontStyle, FontStretch fontStretch, float fontSize) =>
        new TextFormat(fontFamilyName, fontWeight, fontStyle, fontSize);

    public ITextLayout CreateTextLayout(string text, ITextFormat textFormat, float maxWidth, float maxHeight) =>
        new TextLayout(text, (TextFormat)textFormat, maxWidth, maxHeight);
}

internal sealed record TextFormat(string FamilyName, FontWeight Weight, FontStyle Style, float Size) : ITextFormat
{
    public void Dispose()
    {
    }
}

internal sealed record TextLayout(string Text, TextFormat Format, float MaxWidth, float MaxHeight) : ITextLayout
{
    public TextAlignment TextAlignment { get; set; }
    public ParagraphAlignment ParagraphAlignment { get; set; }

    /// <summary>
    /// Dispose does nothing here, whereas DirectWrite layouts are COM objects released on dispose.
    /// </summary>
    public void Dispose()
    {
    }
}
