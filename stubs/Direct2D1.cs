// Stand-in for Paint.NET 5's Direct2D (Linux lacks it): handed on to System.Drawing, mending what libgdiplus gets wrong.
namespace PaintDotNet.Direct2D1;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using PaintDotNet.DirectWrite;
using PaintDotNet.Drawing;
using PaintDotNet.Imaging;
using PaintDotNet.Rendering;

public enum Gamma
{
    StandardRgb,
    Linear,
}

public enum ExtendMode
{
    Clamp,
    Wrap,
    Mirror,
}

// In the order of System.Drawing's LineJoin and CompositingMode, which they are cast to.
public enum LineJoin
{
    Miter,
    Bevel,
    Round,
    MiterOrBevel,
}

public enum PrimitiveBlend
{
    SourceOver,
    Copy,
}

public record struct GradientStop(float Position, ColorBgra Color);

public record struct StrokeStyleProperties(LineJoin LineJoin);

public interface IDeviceImage : IDisposable
{
}

public interface IDeviceBitmap : IDeviceImage
{
}

public interface IBrush : IDisposable
{
}

public interface IBitmapBrush : IBrush
{
    Matrix3x2Float Transform { get; set; }
}

public interface IGradientStopCollection : IDisposable
{
}

public interface IStrokeStyle : IDisposable
{
}

public interface IGeometry : IDisposable
{
    RectFloat GetBounds();
}

public interface IDeviceContext : IDisposable
{
    PrimitiveBlend PrimitiveBlend { get; set; }
    void Clear();
    void DrawImage(IDeviceImage image);
    IBrush CreateSolidColorBrush(ColorBgra color);
    IGradientStopCollection CreateGradientStopCollection(GradientStop[] gradientStops, Gamma colorInterpolationGamma, ExtendMode extendMode);
    IBrush CreateLinearGradientBrush(Point2Float startPoint, Point2Float endPoint, IGradientStopCollection gradientStopCollection);
    IDeviceBitmap CreateBitmapFromWicBitmap(IBitmapSource bitmapSource);
    IBitmapBrush CreateBitmapBrush(IDeviceBitmap bitmap, ExtendMode extendModeX, ExtendMode extendModeY);
    void FillGeometry(IGeometry geometry, IBrush brush);
    void DrawGeometry(IGeometry geometry, IBrush brush, float strokeWidth, IStrokeStyle? strokeStyle);
}

public sealed class Direct2DFactory
{
    public IGeometry CreateGeometryFromTextLayout(ITextLayout textLayout, Point2Float origin)
    {
        var layout = (TextLayout)textLayout;
        // Only the Bold weight and the Italic style carry over to the GDI+ path; other weights and
        // styles are drawn regular, unlike DirectWrite, which renders them.
        var style = (layout.Format.Weight == FontWeight.Bold ? System.Drawing.FontStyle.Bold : 0) | (layout.Format.Style == DirectWrite.FontStyle.Italic ? System.Drawing.FontStyle.Italic : 0);
        using var family = new FontFamily(layout.Format.FamilyName);
        using var format = new StringFormat { Alignment = (StringAlignment)layout.TextAlignment, LineAlignment = (StringAlignment)layout.ParagraphAlignment };
        var path = new GraphicsPath(FillMode.Winding);
        path.AddString(layout.Text, family, (int)style, layout.Format.Size, new RectangleF(origin.X, origin.Y, layout.MaxWidth, layout.MaxHeight), format);
        return new PathGeometry(path);
    }

    public IStrokeStyle CreateStrokeStyle(StrokeStyleProperties strokeStyleProperties) => new StrokeStyle(strokeStyleProperties);
}

public sealed class DeviceContext : IDeviceContext
{
    private readonly Bitmap target;
    private readonly Graphics graphics;

    public DeviceContext(Bitmap target)
    {
        this.target = target;
        this.graphics = Graphics.FromImage(target);
        this.graphics.SmoothingMode = SmoothingMode.AntiAlias;
    }

    public PrimitiveBlend PrimitiveBlend
    {
        get => (PrimitiveBlend)this.graphics.CompositingMode;
        set => this.graphics.CompositingMode = (CompositingMode)value;
    }

    public void Clear() => this.graphics.Clear(Color.Transparent);

    public void DrawImage(IDeviceImage image)
    {
        Bitmap bitmap = ((GdipBitmap)image).Bitmap;
        this.graphics.DrawImage(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
    }

    public IBrush CreateSolidColorBrush(ColorBgra color) => new GdipBrush(new SolidBrush(Color.FromArgb(color.A, color.R, color.G, color.B)));

    public IGradientStopCollection CreateGradientStopCollection(GradientStop[] gradientStops, Gamma colorInterpolationGamma, ExtendMode extendMode) =>
        new GradientStopCollection(gradientStops, colorInterpolationGamma, extendMode);

    // Each pixel's colour is that of where it falls between start and end.
    public IBrush CreateLinearGradientBrush(Point2Float startPoint, Point2Float endPoint, IGradientStopCollection gradientStopCollection)
    {
        var (stops, gamma, extendMode) = (GradientStopCollection)gradientStopCollection;
        // Only the first and last stops are mixed here, while Direct2D blends through every stop
        // in order; the ramp is sampled at 1024 steps and baked into a bitmap the size of the
        // target.
        int[] colors = Enumerable.Range(0, 1024).Select(i => ColorAt(stops, gamma, i / 1023f).ToArgb()).ToArray();
        float dx = endPoint.X - startPoint.X, dy = endPoint.Y - startPoint.Y, lengthSquared = Math.Max(dx * dx + dy * dy, 1e-6f);
        int width = this.target.Width, height = this.target.Height;
        int[] pixels = new int[width * height];
        for (int i = 0; i < pixels.Length; i++)
        {
            float t = ((i % width + 0.5f - startPoint.X) * dx + (i / width + 0.5f - startPoint.Y) * dy) / lengthSquared;
            t = extendMode == ExtendMode.Clamp ? Math.Clamp(t, 0, 1) : extendMode == ExtendMode.Wrap ? t - MathF.Floor(t) : 1 - Math.Abs(t - 2 * MathF.Floor(t / 2) - 1);
            pixels[i] = colors[(int)MathF.Round(t * 1023)];
        }

        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
        bitmap.UnlockBits(data);
        return new GdipBrush(new TextureBrush(bitmap));
    }

    /// <summary>
    /// The same bitmap object is handed back, whereas Direct2D creates a new device bitmap from the
    /// source.
    /// </summary>
    public IDeviceBitmap CreateBitmapFromWicBitmap(IBitmapSource bitmapSource) => (GdipBitmap)bitmapSource;

    // Mirrored copies go beside and below the bitmap in its tile.
    public IBitmapBrush CreateBitmapBrush(IDeviceBitmap bitmap, ExtendMode extendModeX, ExtendMode extendModeY)
    {
        Bitmap source = ((GdipBitmap)bitmap).Bitmap;
        // Clamp tiles here just like Wrap, while Direct2D repeats the edge pixels outward.
        int copiesX = extendModeX == ExtendMode.Mirror ? 2 : 1, copiesY = extendModeY == ExtendMode.Mirror ? 2 : 1;
        var tile = new Bitmap(source.Width * copiesX, source.Height * copiesY, PixelFormat.Format32bppArgb);
        using (Graphics graphics = Graphics.FromImage(tile))
        {
            for (int i = 0; i < copiesX * copiesY; i++)
            {
                using var copy = (Bitmap)source.Clone();
                copy.RotateFlip(new[] { RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipX, RotateFlipType.RotateNoneFlipY, RotateFlipType.RotateNoneFlipXY }[i % copiesX + 2 * (i / copiesX)]);
                graphics.DrawImage(copy, new Rectangle(i % copiesX * source.Width, i / copiesX * source.Height, source.Width, source.Height));
            }
        }

        return new GdipBrush(new TextureBrush(tile, WrapMode.Tile));
    }

    public void FillGeometry(IGeometry geometry, IBrush brush) => this.graphics.FillPath(((GdipBrush)brush).Brush, ((PathGeometry)geometry).Path);

    public void DrawGeometry(IGeometry geometry, IBrush brush, float strokeWidth, IStrokeStyle? strokeStyle)
    {
        using var pen = new Pen(((GdipBrush)brush).Brush, strokeWidth);
        if (strokeStyle is StrokeStyle style)
        {
            pen.LineJoin = (System.Drawing.Drawing2D.LineJoin)style.Properties.LineJoin;
        }

        this.graphics.DrawPath(pen, ((PathGeometry)geometry).Path);
    }

    public void Dispose() => this.graphics.Dispose();

    // Mixes the end stops, in linear light where the gamma is Linear.
    private static Color ColorAt(GradientStop[] stops, Gamma gamma, float t)
    {
        GradientStop from = stops[0], to = stops[^1];
        float f = Math.Clamp((t - from.Position) / (to.Position - from.Position), 0, 1);
        Func<float, float> decode = gamma == Gamma.Linear ? c => c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f) : c => c;
        Func<float, float> encode = gamma == Gamma.Linear ? c => c <= 0.0031308f ? c * 12.92f : 1.055f * MathF.Pow(c, 1 / 2.4f) - 0.055f : c => c;
        int Mix(byte a, byte b) => (int)MathF.Round(255 * encode(decode(a / 255f) + (decode(b / 255f) - decode(a / 255f)) * f));
        return Color.FromArgb((int)MathF.Round(from.Color.A + (to.Color.A - from.Color.A) * f), Mix(from.Color.R, to.Color.R), Mix(from.Color.G, to.Color.G), Mix(from.Color.B, to.Color.B));
    }
}

internal sealed class GdipBrush(Brush brush) : IBitmapBrush
{
    public Brush Brush => brush;

    public Matrix3x2Float Transform
    {
        get;
        set
        {
            field = value;
            ((TextureBrush)brush).Transform = new Matrix(value.M11, value.M12, value.M21, value.M22, value.M31, value.M32);
        }
    }

    public void Dispose() => brush.Dispose();
}

internal sealed record GradientStopCollection(GradientStop[] Stops, Gamma Gamma, ExtendMode ExtendMode) : IGradientStopCollection
{
    public void Dispose()
    {
    }
}

internal sealed record StrokeStyle(StrokeStyleProperties Properties) : IStrokeStyle
{
    public void Dispose()
    {
    }
}

internal sealed class PathGeometry(GraphicsPath path) : IGeometry
{
    public GraphicsPath Path => path;

    public RectFloat GetBounds()
    {
        RectangleF bounds = path.GetBounds();
        return new(bounds.X, bounds.Y, bounds.Width, bounds.Height);
    }

    public void Dispose() => path.Dispose();
}
