// Stand-in for Paint.NET 5's effect base class; its public methods without "On" are what Paint.NET calls.
namespace PaintDotNet.Effects
{
    using PaintDotNet.Direct2D1;
    using PaintDotNet.DirectWrite;
    using PaintDotNet.PropertySystem;
    using PaintDotNet.Rendering;

    public class PropertyBasedEffectConfigToken(PropertyCollection properties)
    {
        public T GetProperty<T>(object propertyName)
            where T : Property => (T)properties[propertyName];
    }

    public sealed record EffectSelection(RectInt32 RenderBounds);

    public sealed record EffectEnvironment(IDeviceImage SourceImage, EffectSelection Selection, Direct2DFactory Direct2DFactory, IDirectWriteFactory DirectWriteFactory);
}

namespace PaintDotNet.Effects.Gpu
{
    using PaintDotNet.Direct2D1;
    using PaintDotNet.IndirectUI;
    using PaintDotNet.PropertySystem;

    public sealed class GpuDrawingEffectOptions
    {
        public bool IsConfigurable { get; set; }
    }

    public abstract class PropertyBasedGpuDrawingEffect(string name, System.Drawing.Image image, string subMenuName, GpuDrawingEffectOptions options)
    {
        public string Name => name;
        public System.Drawing.Image Image => image;
        public string SubMenuName => subMenuName;
        public GpuDrawingEffectOptions Options => options;
        public IServiceProvider Services { get; set; } = null!;
        public EffectEnvironment Environment { get; set; } = null!;

        public PropertyCollection CreatePropertyCollection() => this.OnCreatePropertyCollection();

        public ControlInfo CreateConfigUI(PropertyCollection props) => this.OnCreateConfigUI(props);

        public PropertyCollection CreateConfigUIWindowProperties()
        {
            var props = new PropertyCollection(
                [
                    new Property<object>(ControlInfoPropertyNames.WindowTitle, name),
                    new Property<object>(ControlInfoPropertyNames.WindowHelpContentType, WindowHelpContentType.None),
                    new Property<object>(ControlInfoPropertyNames.WindowHelpContent, ""),
                ],
                []);
            this.OnCustomizeConfigUIWindowProperties(props);
            return props;
        }

        public void SetToken(PropertyBasedEffectConfigToken token) => this.OnSetToken(token);

        public void Draw(IDeviceContext deviceContext) => this.OnDraw(deviceContext);

        protected abstract PropertyCollection OnCreatePropertyCollection();

        protected abstract ControlInfo OnCreateConfigUI(PropertyCollection props);

        protected virtual void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
        }

        protected virtual void OnSetToken(PropertyBasedEffectConfigToken token)
        {
        }

        protected abstract void OnDraw(IDeviceContext deviceContext);
    }
}
