// Stand-in for Paint.NET 5's core plug-in types, geometry, imaging and clipboard, written from their callers.
namespace PaintDotNet
{
    using System.Drawing;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginSupportInfoAttribute(Type type) : Attribute
    {
        public Type Type => type;
        public string? DisplayName { get; set; }
    }

    public interface IPluginSupportInfo
    {
        string Author { get; }
        string Copyright { get; }
        string DisplayName { get; }
        Version Version { get; }
        Uri WebsiteUri { get; }
    }

    public struct ColorBgra
    {
        public byte B, G, R, A;

        public static explicit operator ColorBgra(Color color) => new() { B = color.B, G = color.G, R = color.R, A = color.A };

        public static int ToOpaqueInt32(ColorBgra color) => (color.R << 16) | (color.G << 8) | color.B;

        public static ColorBgra FromOpaqueInt32(int color) => new() { B = (byte)color, G = (byte)(color >> 8), R = (byte)(color >> 16), A = 255 };
    }

    public record struct Pair<T, U>(T First, U Second);

    public static class ServiceProviderExtensions
    {
        public static T GetService<T>(this IServiceProvider services) => (T)services.GetService(typeof(T))!;
    }
}

namespace PaintDotNet.Rendering
{
    public record struct Point2Float(float X, float Y);

    public record struct RectInt32(int X, int Y, int Width, int Height);

    public record struct RectFloat(float X, float Y, float Width, float Height)
    {
        public float Left => this.X;
        public float Top => this.Y;
        public float Right => this.X + this.Width;
        public Point2Float Center => new(this.X + this.Width / 2, this.Y + this.Height / 2);
    }

    public record struct Matrix3x2Float(float M11, float M12, float M21, float M22, float M31, float M32);
}

namespace PaintDotNet.Imaging
{
    public interface IBitmapSource
    {
    }
}

namespace PaintDotNet.Drawing
{
    using System.Drawing;
    using PaintDotNet.Direct2D1;
    using PaintDotNet.Imaging;

    public sealed class GdipBitmap(Bitmap bitmap) : IBitmapSource, IDeviceBitmap
    {
        public Bitmap Bitmap => bitmap;

        public void Dispose()
        {
        }
    }
}

namespace PaintDotNet.AppModel
{
    using PaintDotNet.Imaging;

    public interface IClipboardService
    {
        IBitmapSource? TryGetBitmap();
    }
}

namespace PaintDotNet.Clipboard
{
    using PaintDotNet.AppModel;
    using PaintDotNet.Imaging;

    public sealed class ClipboardService : IClipboardService
    {
        public IBitmapSource? Bitmap { get; set; }

        /// <summary>
        /// Returns whatever was assigned to Bitmap, instead of reading the system clipboard as
        /// Paint.NET's clipboard service does.
        /// </summary>
        public IBitmapSource? TryGetBitmap() => this.Bitmap;
    }
}
