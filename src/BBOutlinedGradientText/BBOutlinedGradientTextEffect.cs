/*
 * Renders text as a Paint.NET GPU effect, filling the glyph shapes with a gradient, a solid
 * colour, a transparent cutout or the clipboard image, then stroking an optional outline over
 * them. OnCreatePropertyCollection defines the settings and their read-only rules, and
 * OnCreateConfigUI arranges them on four tabs. OnSetToken copies each setting into fields, picks
 * gradient or solid fill from the selected tab and fetches the clipboard bitmap when needed.
 * OnDraw reads only those fields to build one text geometry, fills it, then outlines it.
 * CalculateXandYdiff sizes the gradient vector to the text bounds.
 */
namespace BBOutlinedGradientTextEffect
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Linq;
    using PaintDotNet;
    using PaintDotNet.Clipboard;
    using PaintDotNet.Direct2D1;
    using PaintDotNet.DirectWrite;
    using PaintDotNet.Drawing;
    using PaintDotNet.Effects;
    using PaintDotNet.Effects.Gpu;
    using PaintDotNet.Imaging;
    using PaintDotNet.IndirectUI;
    using PaintDotNet.PropertySystem;
    using PaintDotNet.Rendering;

    /// <summary>
    /// Supplies the metadata Paint.NET shows for the plugin; DisplayName reuses StaticName so the
    /// menu name and the about text stay the same.
    /// </summary>
    public class PluginSupportInfo : IPluginSupportInfo
    {
        public string Author => "ElvoZa";
        public string Copyright => "Copyright ©2022 by ElvoZa";
        public string DisplayName => BBOutlinedGradientTextEffectPlugin.StaticName;
        public Version Version => new Version(6, 0);
        public Uri WebsiteUri => new Uri("https://www.getpaint.net/redirect/plugins.html");
    }

    [PluginSupportInfo(typeof(PluginSupportInfo), DisplayName = "Outlined / Gradient Text")]
    public class BBOutlinedGradientTextEffectPlugin : PropertyBasedGpuDrawingEffect
    {
        /// <summary>
        /// Snapshot of the current token, written by OnSetToken and read by OnDraw; OnDraw never
        /// reads the token directly.
        /// </summary>
        private string text2Render;
        private string fontName;
        private bool bold;
        private bool ital;
        private int fontSize;
        private int outlineSize;
        private ColorBgra outlineColor;
        private byte outlineJoinStyle;
        private byte solidFillStyle;
        private float zoom;
        private ColorBgra solidFillColor;
        private bool mirror;
        private double gradientAngle;
        private ColorBgra gradientFromColor;
        private ColorBgra gradientToColor;
        private bool gradientOption;
        private bool retainBg;
        /// <summary>
        /// Not a property: it is derived from the selected tab in OnSetToken and keeps its previous
        /// value while the Text or Outline tab is shown.
        /// </summary>
        private bool makeGradient;
        /// <summary>
        /// Null when the clipboard held no bitmap, or when it was never fetched because clipboard
        /// fill was not active.
        /// </summary>
        private IBitmapSource? clipboardBitmapSource;

        public static string StaticName => "Outlined / Gradient Text";
        /// <summary>
        /// Each access builds a new Bitmap from the embedded resource named relative to this type's
        /// namespace.
        /// </summary>
        public static Image StaticIcon => new Bitmap(typeof(BBOutlinedGradientTextEffectPlugin), "BBOutlinedGradientText.png");
        public static string SubmenuName => "Text Formations";

        /// <summary>
        /// IsConfigurable makes Paint.NET open the settings dialog before rendering.
        /// </summary>
        public BBOutlinedGradientTextEffectPlugin()
            : base(StaticName, StaticIcon, SubmenuName, new GpuDrawingEffectOptions() { IsConfigurable = true })
        {
        }

        /// <summary>
        /// Each property is keyed by a PropertyNames value; OnSetToken and OnCreateConfigUI look
        /// them up by the same keys, so adding a setting needs all three places.
        /// </summary>
        protected override PropertyCollection OnCreatePropertyCollection()
        {
            var props = new List<Property>
            {
                new StringProperty(PropertyNames.text2Render, "Enter text here", 32767),
            };

            // Font names are sorted so the drop-down is alphabetical; the chosen entry is later
            // passed as a string to CreateTextFormat.
            string[] fontnames = Services.GetService<IDirectWriteFactory>().GetGdiFontMap(true)
                .Order()
                .ToArray();
            // Case-insensitive search for Arial as the default; if it is not installed, the first
            // font in sorted order is used.
            int defaultFontIndex = Array.FindIndex(fontnames, (ff) => ff.Equals("Arial", StringComparison.OrdinalIgnoreCase));
            if (defaultFontIndex < 0) defaultFontIndex = 0;

            props.Add(new StaticListChoiceProperty(PropertyNames.fontName, fontnames, defaultFontIndex, false));
            props.Add(new BooleanProperty(PropertyNames.bold, true));
            props.Add(new BooleanProperty(PropertyNames.ital, false));
            props.Add(new Int32Property(PropertyNames.fontSize, 72, 2, 400));
            props.Add(new Int32Property(PropertyNames.outlineSize, 4, 0, 100));
            // Colours are stored as opaque 24-bit ints (0 to 0xffffff), so alpha cannot be chosen
            // and FromOpaqueInt32 always restores full opacity.
            props.Add(new Int32Property(PropertyNames.outlineColor, ColorBgra.ToOpaqueInt32((ColorBgra)Color.Black), 0, 0xffffff));
            props.Add(StaticListChoiceProperty.CreateForEnum(PropertyNames.outlineJoinStyle, outlineJoinStyleOptions.FillOptionRound, false));
            props.Add(StaticListChoiceProperty.CreateForEnum(PropertyNames.solidFillStyle, solidFillStyleOptions.FillOptionSolid, false));
            props.Add(new Int32Property(PropertyNames.solidFillColor, ColorBgra.ToOpaqueInt32((ColorBgra)Color.White), 0, 0xffffff));
            // Scale of the clipboard image brush, from 0.06 to 16; 1 draws it at native pixel
            // size.
            props.Add(new DoubleProperty(PropertyNames.Zoom, 1, 0.06, 16));
            props.Add(new BooleanProperty(PropertyNames.Mirror, false));
            // The default of -90 degrees makes the gradient run from the top of the text to the
            // bottom, as traced in CalculateXandYdiff.
            props.Add(new DoubleProperty(PropertyNames.gradientAngle, -90, -180, 180));
            props.Add(new Int32Property(PropertyNames.gradientFromColor, ColorBgra.ToOpaqueInt32((ColorBgra)Color.White), 0, 0xffffff));
            props.Add(new Int32Property(PropertyNames.gradientToColor, ColorBgra.ToOpaqueInt32((ColorBgra)Color.Blue), 0, 0xffffff));
            props.Add(new BooleanProperty(PropertyNames.gradientOption, true));
            props.Add(new BooleanProperty(PropertyNames.retainBg, false));
            props.Add(new TabContainerStateProperty(PropertyNames.TabContainer));

            List<PropertyCollectionRule> rules = new List<PropertyCollectionRule>();

            // With the inverse flag true, Mirror and Zoom are editable only while the fill style
            // is Clipboard image.
            rules.Add(new ReadOnlyBoundToValueRule<object, StaticListChoiceProperty>(PropertyNames.Mirror, PropertyNames.solidFillStyle, solidFillStyleOptions.FillOptionClipboard, true));
            rules.Add(new ReadOnlyBoundToValueRule<object, StaticListChoiceProperty>(PropertyNames.Zoom, PropertyNames.solidFillStyle, solidFillStyleOptions.FillOptionClipboard, true));
            // Without inversion, the solid colour becomes read-only exactly when the Transparent
            // cutout style is chosen, since that fill ignores it.
            rules.Add(new ReadOnlyBoundToValueRule<object, StaticListChoiceProperty>(PropertyNames.solidFillColor, PropertyNames.solidFillStyle, solidFillStyleOptions.FillOptionTransparent, false));

            return new PropertyCollection(props, rules);
        }

        /// <summary>
        /// Tab order matters: Text, Outline, Solid Fill and Gradient Fill get indices 0 to 3, which
        /// OnSetToken uses to choose the fill mode.
        /// </summary>
        protected override ControlInfo OnCreateConfigUI(PropertyCollection props)
        {
            PanelControlInfo panel = new();
            var tabCtrl = new TabContainerControlInfo(props[PropertyNames.TabContainer]);

            // Non-breaking spaces pad the tab captions on both sides.
            var textTab = new TabPageControlInfo
            {
                Text = "\u00A0Text\u00A0",
            };
            var outlineTab = new TabPageControlInfo
            {
                Text = "\u00A0Outline\u00A0",
            };
            var solidFillTab = new TabPageControlInfo
            {
                Text = "\u00A0Solid Fill\u00A0",
            };
            var gradFillTab = new TabPageControlInfo
            {
                Text = "\u00A0Gradient Fill\u00A0",
            };
            textTab.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.text2Render]));
            textTab.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.fontName]));
            textTab.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.bold]));
            textTab.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.ital]));
            textTab.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.fontSize]));
            textTab.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.retainBg]));
            tabCtrl.AddTab(textTab);

            outlineTab.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.outlineColor]));
            outlineTab.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.outlineSize]));
            outlineTab.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.outlineJoinStyle]));
            tabCtrl.AddTab(outlineTab);

            solidFillTab.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.solidFillStyle]));
            solidFillTab.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.solidFillColor]));
            solidFillTab.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.Zoom]));
            solidFillTab.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.Mirror]));
            tabCtrl.AddTab(solidFillTab);

            gradFillTab.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.gradientAngle]));
            gradFillTab.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.gradientFromColor]));
            gradFillTab.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.gradientToColor]));
            gradFillTab.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.gradientOption]));
            tabCtrl.AddTab(gradFillTab);

            panel.AddChildControl(tabCtrl);

            // Text Tab
            tabCtrl.SetPropertyControlValue(PropertyNames.text2Render, ControlInfoPropertyNames.DisplayName, "");
            // A blank DisplayName hides the label, leaving the multi-line text box to fill the
            // width.
            tabCtrl.SetPropertyControlType(PropertyNames.text2Render, PropertyControlType.TextBox);
            tabCtrl.SetPropertyControlValue(PropertyNames.text2Render, ControlInfoPropertyNames.ShowResetButton, true);
            tabCtrl.SetPropertyControlValue(PropertyNames.text2Render, ControlInfoPropertyNames.UseExternalBorder, false);

            tabCtrl.SetPropertyControlValue(PropertyNames.fontName, ControlInfoPropertyNames.Description, "Font");
            tabCtrl.SetPropertyControlValue(PropertyNames.fontName, ControlInfoPropertyNames.ShowResetButton, false);
            tabCtrl.SetPropertyControlValue(PropertyNames.fontName, ControlInfoPropertyNames.UseExternalBorder, false);

            tabCtrl.SetPropertyControlValue(PropertyNames.bold, ControlInfoPropertyNames.DisplayName, "");
            tabCtrl.SetPropertyControlValue(PropertyNames.bold, ControlInfoPropertyNames.Description, "Bold");
            tabCtrl.SetPropertyControlValue(PropertyNames.bold, ControlInfoPropertyNames.UseExternalBorder, false);

            tabCtrl.SetPropertyControlValue(PropertyNames.ital, ControlInfoPropertyNames.DisplayName, "");
            tabCtrl.SetPropertyControlValue(PropertyNames.ital, ControlInfoPropertyNames.Description, "Italics");
            tabCtrl.SetPropertyControlValue(PropertyNames.ital, ControlInfoPropertyNames.UseExternalBorder, false);

            // Leading line breaks in captions add vertical space above the control.
            tabCtrl.SetPropertyControlValue(PropertyNames.fontSize, ControlInfoPropertyNames.DisplayName, "\r\nFont size");
            tabCtrl.SetPropertyControlValue(PropertyNames.fontSize, ControlInfoPropertyNames.Description, " ");
            tabCtrl.SetPropertyControlValue(PropertyNames.fontSize, ControlInfoPropertyNames.UseExternalBorder, false);

            // Outline Tab
            tabCtrl.SetPropertyControlValue(PropertyNames.outlineSize, ControlInfoPropertyNames.Description, "\r\nChoose an outline width of 0 for no outline.\r\n");
            tabCtrl.SetPropertyControlValue(PropertyNames.outlineSize, ControlInfoPropertyNames.DisplayName, "\r\nOutline width");
            tabCtrl.SetPropertyControlValue(PropertyNames.outlineSize, ControlInfoPropertyNames.UseExternalBorder, false);

            tabCtrl.SetPropertyControlType(PropertyNames.outlineColor, PropertyControlType.ColorWheel);
            tabCtrl.SetPropertyControlValue(PropertyNames.outlineColor, ControlInfoPropertyNames.DisplayName, "");
            tabCtrl.SetPropertyControlValue(PropertyNames.outlineColor, ControlInfoPropertyNames.ShowHeaderLine, true);
            tabCtrl.SetPropertyControlValue(PropertyNames.outlineColor, ControlInfoPropertyNames.UseExternalBorder, false);

            tabCtrl.SetPropertyControlValue(PropertyNames.outlineJoinStyle, ControlInfoPropertyNames.Description, "Outline style");
            tabCtrl.SetPropertyControlValue(PropertyNames.outlineJoinStyle, ControlInfoPropertyNames.ShowResetButton, false);
            tabCtrl.SetPropertyControlValue(PropertyNames.outlineJoinStyle, ControlInfoPropertyNames.UseExternalBorder, false);
            // Display names are set per enum value on the control found after the tab has been
            // built, so this must come after AddTab.
            PropertyControlInfo joinStyleProperty = tabCtrl.FindControlForPropertyName(PropertyNames.outlineJoinStyle);
            joinStyleProperty.SetValueDisplayName(outlineJoinStyleOptions.FillOptionDefault, "Default");
            joinStyleProperty.SetValueDisplayName(outlineJoinStyleOptions.FillOptionRound, "Round");
            joinStyleProperty.SetValueDisplayName(outlineJoinStyleOptions.FillOptionMiter, "Miter");
            joinStyleProperty.SetValueDisplayName(outlineJoinStyleOptions.FillOptionBevel, "Bevel");
            joinStyleProperty.SetValueDisplayName(outlineJoinStyleOptions.FillOptionMiterOrBevel, "Miter or Bevel");

            // Solid Fill Tab
            tabCtrl.SetPropertyControlValue(PropertyNames.solidFillStyle, ControlInfoPropertyNames.DisplayName, "");
            tabCtrl.SetPropertyControlValue(PropertyNames.solidFillStyle, ControlInfoPropertyNames.Description, "Fill");
            tabCtrl.SetPropertyControlValue(PropertyNames.solidFillStyle, ControlInfoPropertyNames.ShowResetButton, false);
            tabCtrl.SetPropertyControlValue(PropertyNames.solidFillStyle, ControlInfoPropertyNames.UseExternalBorder, false);
            PropertyControlInfo solidFillProperty = tabCtrl.FindControlForPropertyName(PropertyNames.solidFillStyle);
            solidFillProperty.SetValueDisplayName(solidFillStyleOptions.FillOptionSolid, "Solid color");
            solidFillProperty.SetValueDisplayName(solidFillStyleOptions.FillOptionTransparent, "Transparent (cutout)");
            solidFillProperty.SetValueDisplayName(solidFillStyleOptions.FillOptionClipboard, "Clipboard image");

            // Colour wheels for the solid and gradient colours store into the opaque Int32
            // properties defined earlier.
            tabCtrl.SetPropertyControlValue(PropertyNames.solidFillColor, ControlInfoPropertyNames.DisplayName, "\nColor");
            tabCtrl.SetPropertyControlValue(PropertyNames.solidFillColor, ControlInfoPropertyNames.Description, "");
            tabCtrl.SetPropertyControlType(PropertyNames.solidFillColor, PropertyControlType.ColorWheel);
            tabCtrl.SetPropertyControlValue(PropertyNames.solidFillColor, ControlInfoPropertyNames.UseExternalBorder, false);
            tabCtrl.SetPropertyControlValue(PropertyNames.solidFillColor, ControlInfoPropertyNames.ShowHeaderLine, false);
            tabCtrl.SetPropertyControlValue(PropertyNames.solidFillColor, ControlInfoPropertyNames.UseExternalBorder, false);

            tabCtrl.SetPropertyControlValue(PropertyNames.Mirror, ControlInfoPropertyNames.DisplayName, "");
            tabCtrl.SetPropertyControlValue(PropertyNames.Mirror, ControlInfoPropertyNames.Description, "Mirror clipboard image when repeating");
            tabCtrl.SetPropertyControlValue(PropertyNames.Mirror, ControlInfoPropertyNames.UseExternalBorder, false);

            // The caption states the fallback that OnDraw implements: clipboard fill with no
            // bitmap drops to the solid colour branch.
            tabCtrl.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.DisplayName, "\r\nIf clipboard is empty, the solid fill color will be used.\r\n\r\nScale");
            tabCtrl.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.Description, " ");
            tabCtrl.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.SliderLargeChange, 0.25);
            tabCtrl.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.SliderSmallChange, 0.05);
            tabCtrl.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.UpDownIncrement, 0.01);
            tabCtrl.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.DecimalPlaces, 3);
            tabCtrl.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.ShowUpDown, true);
            tabCtrl.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.UseExternalBorder, false);

            // Gradient Fill Tab
            tabCtrl.SetPropertyControlValue(PropertyNames.gradientAngle, ControlInfoPropertyNames.DisplayName, "");
            tabCtrl.SetPropertyControlType(PropertyNames.gradientAngle, PropertyControlType.AngleChooser);
            tabCtrl.SetPropertyControlValue(PropertyNames.gradientAngle, ControlInfoPropertyNames.DecimalPlaces, 3);
            tabCtrl.SetPropertyControlValue(PropertyNames.gradientAngle, ControlInfoPropertyNames.UseExternalBorder, false);

            tabCtrl.SetPropertyControlValue(PropertyNames.gradientFromColor, ControlInfoPropertyNames.DisplayName, "Gradient from");
            tabCtrl.SetPropertyControlType(PropertyNames.gradientFromColor, PropertyControlType.ColorWheel);
            tabCtrl.SetPropertyControlValue(PropertyNames.gradientFromColor, ControlInfoPropertyNames.UseExternalBorder, false);
            tabCtrl.SetPropertyControlValue(PropertyNames.gradientFromColor, ControlInfoPropertyNames.ShowHeaderLine, false);
            tabCtrl.SetPropertyControlValue(PropertyNames.gradientFromColor, ControlInfoPropertyNames.UseExternalBorder, false);

            tabCtrl.SetPropertyControlValue(PropertyNames.gradientToColor, ControlInfoPropertyNames.DisplayName, "Gradient to");
            tabCtrl.SetPropertyControlType(PropertyNames.gradientToColor, PropertyControlType.ColorWheel);
            tabCtrl.SetPropertyControlValue(PropertyNames.gradientToColor, ControlInfoPropertyNames.UseExternalBorder, false);
            tabCtrl.SetPropertyControlValue(PropertyNames.gradientToColor, ControlInfoPropertyNames.ShowHeaderLine, false);
            tabCtrl.SetPropertyControlValue(PropertyNames.gradientToColor, ControlInfoPropertyNames.UseExternalBorder, false);

            tabCtrl.SetPropertyControlValue(PropertyNames.gradientOption, ControlInfoPropertyNames.DisplayName, "");
            // Checked selects StandardRgb gamma for the gradient stops in OnDraw; unchecked
            // selects Linear.
            tabCtrl.SetPropertyControlValue(PropertyNames.gradientOption, ControlInfoPropertyNames.Description, "Standard RGB instead of Linear gradient");
            tabCtrl.SetPropertyControlValue(PropertyNames.gradientOption, ControlInfoPropertyNames.UseExternalBorder, false);

            // Retain Background
            tabCtrl.SetPropertyControlValue(PropertyNames.retainBg, ControlInfoPropertyNames.DisplayName, "");
            tabCtrl.SetPropertyControlValue(PropertyNames.retainBg, ControlInfoPropertyNames.Description, "Retain background");
            tabCtrl.SetPropertyControlValue(PropertyNames.retainBg, ControlInfoPropertyNames.UseExternalBorder, false);

            return panel;
        }

        /// <summary>
        /// Sets the dialog title and a plain-text help pop-up before handing the rest to the base
        /// class.
        /// </summary>
        protected override void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
            // Change the effect's window title
            props[ControlInfoPropertyNames.WindowTitle].Value = "ElvoZa's Outlined/Gradient Text v6.0";
            // Add help button to effect UI
            props[ControlInfoPropertyNames.WindowHelpContentType].Value = WindowHelpContentType.PlainText;
            // Provide the text to display in help button's pop-up window
            props[ControlInfoPropertyNames.WindowHelpContent].Value = "Outlined / Gradient text v6.0\nCopyright ©2022 by ElvoZa\nAll rights reserved.";
            base.OnCustomizeConfigUIWindowProperties(props);
        }

        /// <summary>
        /// Runs before each render with the dialog's current values; fields must be set before the
        /// base call so OnDraw sees a consistent set.
        /// </summary>
        protected override void OnSetToken(PropertyBasedEffectConfigToken token)
        {
            this.text2Render = token.GetProperty<StringProperty>(PropertyNames.text2Render).Value;
            this.fontName = (string)token.GetProperty<StaticListChoiceProperty>(PropertyNames.fontName).Value;
            this.bold = token.GetProperty<BooleanProperty>(PropertyNames.bold).Value;
            this.ital = token.GetProperty<BooleanProperty>(PropertyNames.ital).Value;
            this.fontSize = token.GetProperty<Int32Property>(PropertyNames.fontSize).Value;
            this.outlineSize = token.GetProperty<Int32Property>(PropertyNames.outlineSize).Value;
            // Converts the stored 24-bit int back into a fully opaque ColorBgra.
            this.outlineColor = ColorBgra.FromOpaqueInt32(token.GetProperty<Int32Property>(PropertyNames.outlineColor).Value);
            // The enum choice is stored as a byte and compared against byte casts of the same enum
            // in OnDraw.
            this.outlineJoinStyle = (byte)(int)token.GetProperty<StaticListChoiceProperty>(PropertyNames.outlineJoinStyle).Value;
            this.solidFillStyle = (byte)(int)token.GetProperty<StaticListChoiceProperty>(PropertyNames.solidFillStyle).Value;
            this.solidFillColor = ColorBgra.FromOpaqueInt32(token.GetProperty<Int32Property>(PropertyNames.solidFillColor).Value);
            // Narrowed to float because the brush transform matrix takes float components.
            this.zoom = (float)token.GetProperty<DoubleProperty>(PropertyNames.Zoom).Value;
            this.mirror = token.GetProperty<BooleanProperty>(PropertyNames.Mirror).Value;
            this.gradientAngle = token.GetProperty<DoubleProperty>(PropertyNames.gradientAngle).Value;
            this.gradientFromColor = ColorBgra.FromOpaqueInt32(token.GetProperty<Int32Property>(PropertyNames.gradientFromColor).Value);
            this.gradientToColor = ColorBgra.FromOpaqueInt32(token.GetProperty<Int32Property>(PropertyNames.gradientToColor).Value);
            this.gradientOption = token.GetProperty<BooleanProperty>(PropertyNames.gradientOption).Value;
            this.retainBg = token.GetProperty<BooleanProperty>(PropertyNames.retainBg).Value;
            // Only the two fill tabs change the mode: index 2 (Solid Fill) selects solid, index 3
            // (Gradient Fill) selects gradient, and indices 0 and 1 leave the last choice in
            // place, starting as solid.
            int tabindex = token.GetProperty<TabContainerStateProperty>(PropertyNames.TabContainer).Value.SelectedTabIndex;
            if (tabindex == 2)
            {
                makeGradient = false;
            }
            if (tabindex == 3)
            {
                makeGradient = true;
            }

            // The clipboard is read once per token here rather than on every draw; TryGetBitmap
            // can yield null, which OnDraw treats as no image.
            if (!makeGradient && solidFillStyle == (byte)solidFillStyleOptions.FillOptionClipboard)
            {
                clipboardBitmapSource = Services.GetService<PaintDotNet.AppModel.IClipboardService>().TryGetBitmap();

            }

            base.OnSetToken(token);
        }

        /// <summary>
        /// Builds one geometry from the laid-out text and uses it for both fill and outline, so
        /// they always line up exactly.
        /// </summary>
        protected override void OnDraw(PaintDotNet.Direct2D1.IDeviceContext deviceContext)
        {
            // The target is cleared first, and the source image is drawn back only when retainBg
            // is set.
            deviceContext.Clear();
            if (this.retainBg)
            {
                deviceContext.DrawImage(this.Environment.SourceImage);
            }

            // Text is laid out inside the selection's bounding rectangle, with that rectangle's
            // size as the layout limit.
            RectInt32 selection = this.Environment.Selection.RenderBounds;
            IDirectWriteFactory dwFactory = this.Environment.DirectWriteFactory;
            using ITextFormat textFormat = dwFactory.CreateTextFormat(this.fontName, null, this.bold ? FontWeight.Bold : FontWeight.Normal, this.ital ? PaintDotNet.DirectWrite.FontStyle.Italic : PaintDotNet.DirectWrite.FontStyle.Normal, FontStretch.Normal, this.fontSize);
            using ITextLayout textLayout = dwFactory.CreateTextLayout(this.text2Render, textFormat, selection.Width, selection.Height);
            // Centering both horizontally and vertically places the text block in the middle of
            // the selection bounds.
            textLayout.TextAlignment = TextAlignment.Center;
            textLayout.ParagraphAlignment = ParagraphAlignment.Center;
            using IGeometry textGeometry = this.Environment.Direct2DFactory.CreateGeometryFromTextLayout(textLayout, new Point2Float(selection.X, selection.Y));
            // Bounds of the actual glyph outlines, not the selection; the gradient and the
            // clipboard brush are positioned against these.
            RectFloat r = textGeometry.GetBounds();

            if (this.makeGradient)
            {
                // Two stops: offset 0 is the From colour and offset 1 the To colour.
                GradientStop[] stops = { new GradientStop(0, this.gradientFromColor), new GradientStop(1, this.gradientToColor) };
                using IGradientStopCollection stopCollection = deviceContext.CreateGradientStopCollection(stops, this.gradientOption ? Gamma.StandardRgb : Gamma.Linear, ExtendMode.Clamp);
                // The gradient runs from centre minus diff to centre plus diff, so its length is
                // twice the half-length computed from the text bounds.
                Pair<float, float> diff = CalculateXandYdiff(r, this.gradientAngle);
                using IBrush gradientBrush = deviceContext.CreateLinearGradientBrush(new Point2Float(r.Center.X - diff.First, r.Center.Y - diff.Second), new Point2Float(r.Center.X + diff.First, r.Center.Y + diff.Second), stopCollection);
                deviceContext.FillGeometry(textGeometry, gradientBrush);
            }
            else if (this.solidFillStyle == (byte)solidFillStyleOptions.FillOptionTransparent)
            {
                // Copy blend writes the transparent colour over the pixels instead of blending
                // nothing onto them, which cuts the glyphs out of the retained background.
                deviceContext.PrimitiveBlend = PrimitiveBlend.Copy;
                using IBrush transparentBrush = deviceContext.CreateSolidColorBrush((ColorBgra)Color.Transparent);
                deviceContext.FillGeometry(textGeometry, transparentBrush);
                // Restored to SourceOver so the outline drawn next blends normally.
                deviceContext.PrimitiveBlend = PrimitiveBlend.SourceOver;
            }
            else if (this.solidFillStyle == (byte)solidFillStyleOptions.FillOptionClipboard && this.clipboardBitmapSource != null)
            {
                // Wrap repeats the image past its edges; Mirror flips alternate copies so
                // neighbouring tiles meet seamlessly.
                ExtendMode extendMode = this.mirror ? ExtendMode.Mirror : ExtendMode.Wrap;
                using IDeviceBitmap clipboardBitmap = deviceContext.CreateBitmapFromWicBitmap(this.clipboardBitmapSource);
                using IBitmapBrush imageBrush = deviceContext.CreateBitmapBrush(clipboardBitmap, extendMode, extendMode);
                // Scales the image by zoom and moves its origin to the text bounds' top-left, so
                // the first tile starts at the corner of the text.
                imageBrush.Transform = new Matrix3x2Float(this.zoom, 0, 0, this.zoom, r.Left, r.Top);
                deviceContext.FillGeometry(textGeometry, imageBrush);
            }
            else
            {
                using IBrush solidBrush = deviceContext.CreateSolidColorBrush(this.solidFillColor);
                deviceContext.FillGeometry(textGeometry, solidBrush);
            }

            // Drawn after the fill, so the stroke, which is centred on the glyph edge, overlaps
            // the fill's outer half-width.
            if (this.outlineSize > 0)
            {
                // Default leaves the join to the renderer
                using IStrokeStyle? strokeStyle = this.outlineJoinStyle == (byte)outlineJoinStyleOptions.FillOptionDefault ? null : this.Environment.Direct2DFactory.CreateStrokeStyle(new StrokeStyleProperties
                {
                    LineJoin = new[] { LineJoin.Round, LineJoin.Miter, LineJoin.Bevel, LineJoin.MiterOrBevel }[this.outlineJoinStyle - 1],
                });
                using IBrush outlineBrush = deviceContext.CreateSolidColorBrush(this.outlineColor);
                // Join mapping subtracts one from the enum: Default (0) passes a null style, Round
                // (1) picks index 0, up to MiterOrBevel (4) at index 3.
                deviceContext.DrawGeometry(textGeometry, outlineBrush, this.outlineSize, strokeStyle);
            }
        }

        /// <summary>
        /// Returns half the gradient vector as (x, y): the text bounds' half-diagonal projected
        /// onto the gradient direction, so the gradient spans the bounds along that angle.
        /// </summary>
        private static Pair<float, float> CalculateXandYdiff(RectFloat r, double angle)
        {
            float diffX, diffY;
            // Half-diagonal of the bounds: the distance from the centre to the top-right corner.
            float totalLength = (float)Math.Sqrt((r.Center.X - r.Right) * (r.Center.X - r.Right) +
                            (r.Center.Y - r.Top) * (r.Center.Y - r.Top));
            // Keeps the later division non-zero when the text has no extent, such as empty or
            // whitespace-only text.
            if (totalLength < 0.001)
            {
                totalLength = 0.001f;
            }

            float xlength = totalLength;
            float alpha, realyLength;
            // Angle in degrees of the corner diagonal above the horizontal; for a 200 by 100 box,
            // asin(50 / 111.8) gives about 26.57.
            double quadrantAngle = Math.Asin((r.Center.Y - r.Top) / totalLength) * 180 / Math.PI;
            // The four diagonals sit at q, -q, 180 - q and -180 + q; the loop below picks the one
            // nearest the requested angle, with earlier candidates winning ties.
            double quadrantAngle1 = -quadrantAngle;
            double quadrantAngle2 = 180 - quadrantAngle;
            double quadrantAngle3 = -180 + quadrantAngle;

            // Example, 200 by 100 box at -90: the differences are 116.57, 63.43, 243.43 and 63.43,
            // so -26.57 is chosen with alpha 63.43.
            double minAngleDiff = Math.Abs(angle - quadrantAngle);
            double closestQuadrantAngle = quadrantAngle;
            if (minAngleDiff > Math.Abs(angle - quadrantAngle1))
            {
                minAngleDiff = Math.Abs(angle - quadrantAngle1);
                closestQuadrantAngle = quadrantAngle1;
            }
            if (minAngleDiff > Math.Abs(angle - quadrantAngle2))
            {
                minAngleDiff = Math.Abs(angle - quadrantAngle2);
                closestQuadrantAngle = quadrantAngle2;
            }
            if (minAngleDiff > Math.Abs(angle - quadrantAngle3))
            {
                minAngleDiff = Math.Abs(angle - quadrantAngle3);
                closestQuadrantAngle = quadrantAngle3;
            }
            // When the angle lies on a diagonal within 0.001 degrees, the full half-diagonal is
            // kept as the length.
            if (minAngleDiff >= 0.001)
            {
                alpha = (float)Math.Abs(angle - closestQuadrantAngle);
                realyLength = (float)(totalLength * Math.Sin(alpha * Math.PI / 180d));
                // This equals totalLength times cos(alpha): with alpha 63.43, 111.8 times sin
                // gives 100, and sqrt(12500 - 10000) leaves 50, the half-height, so a -90 gradient
                // spans top to bottom.
                xlength = (float)Math.Sqrt(totalLength * totalLength - realyLength * realyLength);
            }
            // sin(angle + 90) is cos(angle) and cos(angle + 90) is -sin(angle); at -90 this gives
            // (0, +50), so the From colour starts above the centre, as screen y grows downward.
            diffX = (float)Math.Sin((Math.PI * (angle + 90.0)) / 180.0) * xlength;
            diffY = (float)Math.Cos((Math.PI * (angle + 90.0)) / 180.0) * xlength;
            return new Pair<float, float>(diffX, diffY);
        }

        /// <summary>
        /// Keys for the property collection, the config UI and the token; their order is not the
        /// order of the controls.
        /// </summary>
        public enum PropertyNames
        {
            text2Render,
            fontName,
            bold,
            ital,
            fontSize,
            outlineSize,
            outlineColor,
            outlineJoinStyle,
            solidFillStyle,
            solidFillColor,
            Zoom,
            Mirror,
            gradientFromColor,
            gradientToColor,
            retainBg,
            gradientAngle,
            gradientOption,
            TabContainer,
        }
        /// <summary>
        /// Declaration order sets the values: Default is 0 and means no custom stroke style, and 1
        /// to 4 index the LineJoin array in OnDraw.
        /// </summary>
        public enum outlineJoinStyleOptions
        {
            FillOptionDefault,
            FillOptionRound,
            FillOptionMiter,
            FillOptionBevel,
            FillOptionMiterOrBevel,
        }

        /// <summary>
        /// Compared as bytes in OnSetToken and OnDraw; Clipboard (2) also controls the read-only
        /// rules for Zoom and Mirror.
        /// </summary>
        public enum solidFillStyleOptions
        {
            FillOptionSolid,
            FillOptionTransparent,
            FillOptionClipboard,
        }
    }
}
