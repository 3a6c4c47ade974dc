/*
 * Edits tone compressor settings through seven sliders, keeping a ToneMappingSettings object for
 * the TONE_COMPRESSOR method in step with them. The constructor builds the settings from sticky or
 * default values and pushes them into the sliders. It then routes every slider change to one
 * shared handler. SetSliderValues copies settings into the sliders, and SetSettingsValue copies
 * slider values back into the settings field. White and black points are stored as fractions and
 * shown on a 0..100 slider, scaled by 20000 and passed through ParamToSlider or SliderToParam in
 * each direction.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Drawing;
using System.Windows.Forms;

using AldeFen.Processing;
using AldeFen.Processing.Settings;
using AldeFen;
using GarroLio;

using Quarevel.Controls.ToneMapping;

namespace Quarevel.Controls.ToneMapping
{
    /// <summary>
    /// User control for Tone Compressor
    /// </summary>
    public class ToneCompressorControl : ToneMappingControl
    {
        /// <summary>
        /// Parameterless form for the designer, which passes hasStickySettings as false so the tone
        /// compressor defaults are loaded.
        /// </summary>
        public ToneCompressorControl() : this(false)
        {
        }

        public ToneCompressorControl(bool hasStickySettings)
        {
            // This runs outside the try, so every slider and panel exists before the steps below
            // use them, and an exception here is not swallowed under the designer.
            InitializeComponent();
            try
            {
               	// Points the inherited panelHistogram field at this control's histogram panel.
               	this.panelHistogram = this.panelHistogramTC;

                this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
                this.BackColor = Color.Transparent;
                // The settings are created for this method first, then filled by SetSticky or
                // SetDefault.
                this.settings = new ToneMappingSettings(EToneMappingMethod.TONE_COMPRESSOR);
                // Sticky settings start from the last values kept. Otherwise the tone compressor
                // defaults are used.
                if (hasStickySettings)
                    this.settings.SetSticky();
                else
                    this.settings.SetDefault();
                // The sliders are filled before any SlidersValueChanged handler is attached, so
                // this first fill cannot reach that handler.
                this.SetSliderValues();

                // All seven sliders share one handler, so any slider change takes the same path.
                this.sldBrightnessTC.SliderValueChanged += new KSlider.SliderValueHandler(this.SlidersValueChanged);
                this.sldTonalRangeTC.SliderValueChanged += new KSlider.SliderValueHandler(this.SlidersValueChanged);
                this.sldContrastTC.SliderValueChanged += new KSlider.SliderValueHandler(this.SlidersValueChanged);
                this.sldWhitePointTC.SliderValueChanged += new KSlider.SliderValueHandler(this.SlidersValueChanged);
                this.sldBlackPointTC.SliderValueChanged += new KSlider.SliderValueHandler(this.SlidersValueChanged);
                this.sldTemperatureTC.SliderValueChanged += new KSlider.SliderValueHandler(this.SlidersValueChanged);
                this.sldSaturationTC.SliderValueChanged += new KSlider.SliderValueHandler(this.SlidersValueChanged);
                // White and black point labels go through GetClippedValue. The other sliders show
                // floats.
                this.sldWhitePointTC.LabelFunction = new KSlider.SliderLabelFunction(this.GetClippedValue);
                this.sldBlackPointTC.LabelFunction = new KSlider.SliderLabelFunction(this.GetClippedValue);
                KSlider.SliderLabelFunction fnt = new KSlider.SliderLabelFunction(this.GetFloatValue);
                this.sldBrightnessTC.LabelFunction = fnt;
                this.sldContrastTC.LabelFunction = fnt;
                this.sldSaturationTC.LabelFunction = fnt;
                this.sldTemperatureTC.LabelFunction = fnt;
                this.sldTonalRangeTC.LabelFunction = fnt;

                // Registered only after every slider has been created and wired.
                KSlider.RegisterFocusChanges(this);
            }
            catch (Exception e)
            {
                // Failures are swallowed only under the designer, so the form can still open
                // there. At run time they propagate.
                if (!this.InDesignMode)
                    throw e;
            }
        }

        /// <summary>
        /// Hidden from serialization so the designer does not write this reference into the parent
        /// form.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override HistogramControl Histogram
        {
            get
            {
                return this.histogramControlTC;
            }
            set
            {
                this.histogramControlTC = value;
            }
        }

        protected override float ClipPowerOf2 { get { return 1; } }

        /// <summary>
        /// The getter reads this control's panel directly, while the setter goes through the base
        /// class.
        /// </summary>
        public override bool ShowHistogram
        {
            get
            {
                return this.panelHistogramTC.Visible;
            }
            set
            {
                base.ShowHistogram = value;
            }
        }

        /// <summary>
        /// This is fixed to the same method the constructor and SetSliderDefaultValues use to build
        /// their settings objects.
        /// </summary>
        public override GarroLio.EToneMappingMethod Method
        {
            get
            {
                return EToneMappingMethod.TONE_COMPRESSOR;
            }
        }

        /// <summary>
        /// Called from OnLoad, so the tips are attached once the control loads, using the shared
        /// ToolTipInstance and localized strings.
        /// </summary>
        public override void SetToolTips()
        {
            ToolTip tp = ToolTipInstance; 
            tp.SetToolTip(this.sldTemperatureTC, GarroLio.LocalText.TooltipSldColorTemp);
            tp.SetToolTip(this.sldSaturationTC, LocalText.TextHelpToneCompressorSaturation);
            tp.SetToolTip(this.sldWhitePointTC, LocalText.TextToolTipAdjustWhiteClip);
            tp.SetToolTip(this.sldBlackPointTC, LocalText.TextToolTipAdjustBlackClip);
            tp.SetToolTip(this.sldBrightnessTC, LocalText.TextTooltipToneCompressorSldBrightness);
            tp.SetToolTip(this.sldTonalRangeTC, LocalText.TextTooltipToneCompressorSldTonalRange);
            tp.SetToolTip(this.sldContrastTC, LocalText.TextTooltipToneCompressorSldContrastAdaptation);
        }
        protected override void OnLoad(EventArgs e)
        {
            // The base load runs first, and the tool tips are attached after it.
            base.OnLoad(e);
            SetToolTips();
        }
        protected override void SetSliderDefaultValues()
        {
            base.SetSliderDefaultValues();

            // Defaults come from a separate Default settings object, so sliders reset to factory
            // values even when current settings are sticky.
            ToneMappingSettings defaultSettings =
                    new ToneMappingSettings(EToneMappingMethod.TONE_COMPRESSOR, XmpSettings.ESettingsType.Default);

            // The five plain sliders take the stored values unchanged. Only the white and black
            // points below are rescaled.
            this.sldBrightnessTC.DefaultValue = defaultSettings.Brightness;
            this.sldTonalRangeTC.DefaultValue = defaultSettings.Compression;
            this.sldContrastTC.DefaultValue = defaultSettings.Contrast;
            // The point is scaled by 20000 and truncated to int before ParamToSlider. For example,
            // 0.0005 becomes 10.
            this.sldWhitePointTC.DefaultValue = defaultSettings.ParamToSlider((int)(defaultSettings.WhitePoint * 20000), 1);
            this.sldBlackPointTC.DefaultValue = defaultSettings.ParamToSlider((int)(defaultSettings.BlackPoint * 20000), 1);
            this.sldTemperatureTC.DefaultValue = defaultSettings.Temperature;
            this.sldSaturationTC.DefaultValue = defaultSettings.ColorSaturation;
        }
        /// <summary>
        /// Resets the CurrentSettings object to defaults and then shows them, so the sliders and
        /// settings agree afterward.
        /// </summary>
        public void Reset()
        {
            this.CurrentSettings.SetDefault();
            this.SetSliderValues();
        }
        public override void SetSliderValues()
        {
            // Reads CurrentSettings, the same source Reset restores before calling this.
            this.sldBrightnessTC.CurrentValue = this.CurrentSettings.Brightness;
            this.sldTonalRangeTC.CurrentValue = this.CurrentSettings.Compression;
            this.sldContrastTC.CurrentValue = this.CurrentSettings.Contrast;
            // The cast truncates toward zero. For example, a white point of 0.00012 gives 2.4,
            // which becomes 2 before ParamToSlider.
            this.sldWhitePointTC.CurrentValue = CurrentSettings.ParamToSlider((int)(CurrentSettings.WhitePoint * 20000), 1);
            this.sldBlackPointTC.CurrentValue = CurrentSettings.ParamToSlider((int)(CurrentSettings.BlackPoint * 20000), 1);
            this.sldTemperatureTC.CurrentValue = CurrentSettings.Temperature;
            this.sldSaturationTC.CurrentValue = CurrentSettings.ColorSaturation;
        }

        /// <summary>
        /// Inverse of SetSliderValues. Points are cast to int before SliderToParam, so fractional
        /// slider values are dropped. The sliders step by 1 over 0..100.
        /// </summary>
        protected override void SetSettingsValue()
        {
            // Writes to the settings field, the object the constructor created. The five float
            // sliders are copied straight across.
            settings.Brightness = sldBrightnessTC.CurrentValue;
            settings.Compression = sldTonalRangeTC.CurrentValue;
            settings.Contrast = sldContrastTC.CurrentValue;
            // The division is float, so the fraction is kept. For example, if SliderToParam
            // returns 10, the white point becomes 0.0005.
            settings.WhitePoint = settings.SliderToParam((int)sldWhitePointTC.CurrentValue, 1) / 20000.0f;
            settings.BlackPoint = settings.SliderToParam((int)sldBlackPointTC.CurrentValue, 1) / 20000.0f;
            settings.Temperature = sldTemperatureTC.CurrentValue;
            settings.ColorSaturation = sldSaturationTC.CurrentValue;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout, with positions and sizes taken from resources. panelMainTC holds
        /// brightness, tonal range and contrast, and panelTabTC holds white point, black point,
        /// temperature and saturation. Those five non-point sliders run from -10 to 10 in 0.1
        /// steps, and the two points run from 0 to 100 in steps of 1. Every slider starts at 0 and
        /// resets on double click.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ToneCompressorControl));
            this.panelHistogramTC = new Quarevel.Controls.RoundedPanel();
            this.histogramControlTC = new Quarevel.Controls.HistogramControl();
            this.panelTabTC = new System.Windows.Forms.Panel();
            this.sldSaturationTC = new Quarevel.Controls.KSlider();
            this.sldTemperatureTC = new Quarevel.Controls.KSlider();
            this.sldBlackPointTC = new Quarevel.Controls.KSlider();
            this.sldWhitePointTC = new Quarevel.Controls.KSlider();
            this.panelMainTC = new System.Windows.Forms.Panel();
            this.sldBrightnessTC = new Quarevel.Controls.KSlider();
            this.sldTonalRangeTC = new Quarevel.Controls.KSlider();
            this.sldContrastTC = new Quarevel.Controls.KSlider();
            this.panelHistogramTC.SuspendLayout();
            this.panelTabTC.SuspendLayout();
            this.panelMainTC.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelHistogramTC
            // 
            this.panelHistogramTC.BackColor = System.Drawing.Color.White;
            this.panelHistogramTC.Controls.Add(this.histogramControlTC);
            this.panelHistogramTC.ControlType = GarroLio.ECustomControlType.WithoutBorder;
            resources.ApplyResources(this.panelHistogramTC, "panelHistogramTC");
            this.panelHistogramTC.Name = "panelHistogramTC";
            // 
            // histogramControlTC
            // 
            this.histogramControlTC.BackColor = System.Drawing.Color.Transparent;
            this.histogramControlTC.Border = 0;
            this.histogramControlTC.BorderColor = System.Drawing.Color.Yellow;
            this.histogramControlTC.ImageSize = new System.Drawing.Size(0, 0);
            this.histogramControlTC.ImageValues = null;
            resources.ApplyResources(this.histogramControlTC, "histogramControlTC");
            this.histogramControlTC.Name = "histogramControlTC";
            this.histogramControlTC.Values = null;
            this.histogramControlTC.ValuesLimit = 256;
            // 
            // panelTabTC
            // 
            this.panelTabTC.BackColor = System.Drawing.Color.Transparent;
            this.panelTabTC.Controls.Add(this.sldSaturationTC);
            this.panelTabTC.Controls.Add(this.sldTemperatureTC);
            this.panelTabTC.Controls.Add(this.sldBlackPointTC);
            this.panelTabTC.Controls.Add(this.sldWhitePointTC);
            resources.ApplyResources(this.panelTabTC, "panelTabTC");
            this.panelTabTC.Name = "panelTabTC";
            // 
            // sldSaturationTC
            // 
            this.sldSaturationTC.BackColor = System.Drawing.Color.Transparent;
            this.sldSaturationTC.BigValue = 5F;
            this.sldSaturationTC.CurrentValue = 0F;
            this.sldSaturationTC.DefaultValue = 0F;
            this.sldSaturationTC.DisableForSmoothing = true;
            this.sldSaturationTC.DoubleClickResetsValue = true;
            resources.ApplyResources(this.sldSaturationTC, "sldSaturationTC");
            this.sldSaturationTC.MaxValue = 10F;
            this.sldSaturationTC.MinValue = -10F;
            this.sldSaturationTC.Name = "sldSaturationTC";
            this.sldSaturationTC.RealTime = false;
            this.sldSaturationTC.ShowScale = false;
            this.sldSaturationTC.ShowText = true;
            this.sldSaturationTC.ShowValueAsFloat = false;
            this.sldSaturationTC.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
            this.sldSaturationTC.SmallValue = 0.1F;
            this.sldSaturationTC.TextHeight = 12;
            // 
            // sldTemperatureTC
            // 
            this.sldTemperatureTC.BackColor = System.Drawing.Color.Transparent;
            this.sldTemperatureTC.BigValue = 5F;
            this.sldTemperatureTC.CurrentValue = 0F;
            this.sldTemperatureTC.DefaultValue = 0F;
            this.sldTemperatureTC.DisableForSmoothing = true;
            this.sldTemperatureTC.DoubleClickResetsValue = true;
            resources.ApplyResources(this.sldTemperatureTC, "sldTemperatureTC");
            this.sldTemperatureTC.MaxValue = 10F;
            this.sldTemperatureTC.MinValue = -10F;
            this.sldTemperatureTC.Name = "sldTemperatureTC";
            this.sldTemperatureTC.RealTime = false;
            this.sldTemperatureTC.ShowScale = false;
            this.sldTemperatureTC.ShowText = true;
            this.sldTemperatureTC.ShowValueAsFloat = false;
            this.sldTemperatureTC.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
            this.sldTemperatureTC.SmallValue = 0.1F;
            this.sldTemperatureTC.TextHeight = 12;
            // 
            // sldBlackPointTC
            // 
            this.sldBlackPointTC.BackColor = System.Drawing.Color.Transparent;
            this.sldBlackPointTC.BigValue = 10F;
            this.sldBlackPointTC.CurrentValue = 0F;
            this.sldBlackPointTC.DefaultValue = 0F;
            this.sldBlackPointTC.DisableForSmoothing = true;
            this.sldBlackPointTC.DoubleClickResetsValue = true;
            resources.ApplyResources(this.sldBlackPointTC, "sldBlackPointTC");
            this.sldBlackPointTC.MaxValue = 100F;
            this.sldBlackPointTC.MinValue = 0F;
            this.sldBlackPointTC.Name = "sldBlackPointTC";
            this.sldBlackPointTC.RealTime = false;
            this.sldBlackPointTC.ShowScale = false;
            this.sldBlackPointTC.ShowText = true;
            this.sldBlackPointTC.ShowValueAsFloat = false;
            this.sldBlackPointTC.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
            this.sldBlackPointTC.SmallValue = 1F;
            this.sldBlackPointTC.TextHeight = 12;
            // 
            // sldWhitePointTC
            // 
            this.sldWhitePointTC.BackColor = System.Drawing.Color.Transparent;
            this.sldWhitePointTC.BigValue = 10F;
            this.sldWhitePointTC.CurrentValue = 0F;
            this.sldWhitePointTC.DefaultValue = 0F;
            this.sldWhitePointTC.DisableForSmoothing = true;
            this.sldWhitePointTC.DoubleClickResetsValue = true;
            resources.ApplyResources(this.sldWhitePointTC, "sldWhitePointTC");
            this.sldWhitePointTC.MaxValue = 100F;
            this.sldWhitePointTC.MinValue = 0F;
            this.sldWhitePointTC.Name = "sldWhitePointTC";
            this.sldWhitePointTC.RealTime = false;
            this.sldWhitePointTC.ShowScale = false;
            this.sldWhitePointTC.ShowText = true;
            this.sldWhitePointTC.ShowValueAsFloat = false;
            this.sldWhitePointTC.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
            this.sldWhitePointTC.SmallValue = 1F;
            this.sldWhitePointTC.TextHeight = 12;
            // 
            // panelMainTC
            // 
            this.panelMainTC.BackColor = System.Drawing.Color.Transparent;
            this.panelMainTC.Controls.Add(this.sldBrightnessTC);
            this.panelMainTC.Controls.Add(this.sldTonalRangeTC);
            this.panelMainTC.Controls.Add(this.sldContrastTC);
            resources.ApplyResources(this.panelMainTC, "panelMainTC");
            this.panelMainTC.Name = "panelMainTC";
            // 
            // sldBrightnessTC
            // 
            this.sldBrightnessTC.BackColor = System.Drawing.Color.Transparent;
            this.sldBrightnessTC.BigValue = 5F;
            this.sldBrightnessTC.CurrentValue = 0F;
            this.sldBrightnessTC.DefaultValue = 0F;
            this.sldBrightnessTC.DisableForSmoothing = true;
            this.sldBrightnessTC.DoubleClickResetsValue = true;
            resources.ApplyResources(this.sldBrightnessTC, "sldBrightnessTC");
            this.sldBrightnessTC.MaxValue = 10F;
            this.sldBrightnessTC.MinValue = -10F;
            this.sldBrightnessTC.Name = "sldBrightnessTC";
            this.sldBrightnessTC.RealTime = false;
            this.sldBrightnessTC.ShowScale = false;
            this.sldBrightnessTC.ShowText = true;
            this.sldBrightnessTC.ShowValueAsFloat = false;
            this.sldBrightnessTC.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
            this.sldBrightnessTC.SmallValue = 0.1F;
            this.sldBrightnessTC.TextHeight = 12;
            // 
            // sldTonalRangeTC
            // 
            this.sldTonalRangeTC.BackColor = System.Drawing.Color.Transparent;
            this.sldTonalRangeTC.BigValue = 5F;
            this.sldTonalRangeTC.CurrentValue = 0F;
            this.sldTonalRangeTC.DefaultValue = 0F;
            this.sldTonalRangeTC.DisableForSmoothing = true;
            this.sldTonalRangeTC.DoubleClickResetsValue = true;
            resources.ApplyResources(this.sldTonalRangeTC, "sldTonalRangeTC");
            this.sldTonalRangeTC.MaxValue = 10F;
            this.sldTonalRangeTC.MinValue = -10F;
            this.sldTonalRangeTC.Name = "sldTonalRangeTC";
            this.sldTonalRangeTC.RealTime = false;
            this.sldTonalRangeTC.ShowScale = false;
            this.sldTonalRangeTC.ShowText = true;
            this.sldTonalRangeTC.ShowValueAsFloat = false;
            this.sldTonalRangeTC.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
            this.sldTonalRangeTC.SmallValue = 0.1F;
            this.sldTonalRangeTC.TextHeight = 12;
            // 
            // sldContrastTC
            // 
            this.sldContrastTC.BackColor = System.Drawing.Color.Transparent;
            this.sldContrastTC.BigValue = 5F;
            this.sldContrastTC.CurrentValue = 0F;
            this.sldContrastTC.DefaultValue = 0F;
            this.sldContrastTC.DisableForSmoothing = true;
            this.sldContrastTC.DoubleClickResetsValue = true;
            resources.ApplyResources(this.sldContrastTC, "sldContrastTC");
            this.sldContrastTC.MaxValue = 10F;
            this.sldContrastTC.MinValue = -10F;
            this.sldContrastTC.Name = "sldContrastTC";
            this.sldContrastTC.RealTime = false;
            this.sldContrastTC.ShowScale = false;
            this.sldContrastTC.ShowText = true;
            this.sldContrastTC.ShowValueAsFloat = false;
            this.sldContrastTC.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
            this.sldContrastTC.SmallValue = 0.1F;
            this.sldContrastTC.TextHeight = 12;
            // 
            // ToneCompressorControl
            // 
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(230)))), ((int)(((byte)(230)))), ((int)(((byte)(230)))));
            this.Controls.Add(this.panelTabTC);
            this.Controls.Add(this.panelHistogramTC);
            this.Controls.Add(this.panelMainTC);
            this.Name = "ToneCompressorControl";
            resources.ApplyResources(this, "$this");
            this.panelHistogramTC.ResumeLayout(false);
            this.panelTabTC.ResumeLayout(false);
            this.panelMainTC.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        protected override void OnResize(EventArgs e)
        {
            // The base resize runs first, before the two panels are stretched to the new width.
            base.OnResize(e);

            // Both panels track the control's width but keep their own heights.
            this.panelMainTC.Size = new Size(this.Width, this.panelMainTC.Height);
            this.panelTabTC.Size = new Size(this.Width, this.panelTabTC.Height);
        }

        /// <summary>
        /// The constructor assigns this panel to the inherited panelHistogram field, and the
        /// ShowHistogram getter reads its Visible state.
        /// </summary>
        private RoundedPanel panelHistogramTC;
        /// <summary>
        /// Backs the Histogram property. InitializeComponent sets its ValuesLimit to 256 and leaves
        /// Values and ImageValues null.
        /// </summary>
        private HistogramControl histogramControlTC;
        /// <summary>
        /// Holds the white point, black point, temperature and saturation sliders. OnResize matches
        /// its width to the control.
        /// </summary>
        private System.Windows.Forms.Panel panelTabTC;
        private KSlider sldWhitePointTC;
        private KSlider sldBlackPointTC;
        private KSlider sldTemperatureTC;
        private KSlider sldSaturationTC;
        /// <summary>
        /// Holds the brightness, tonal range and contrast sliders, and is resized along with
        /// panelTabTC.
        /// </summary>
        private System.Windows.Forms.Panel panelMainTC;
        private KSlider sldContrastTC;
        private KSlider sldBrightnessTC;
        private KSlider sldTonalRangeTC;
        private System.ComponentModel.Container components;

    } // public class ToneCompressorControl
} // namespace Quarevel.Controls.ToneMapping
