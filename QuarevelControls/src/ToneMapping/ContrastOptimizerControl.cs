/*
 * Settings panel for the contrast optimizer tone-mapping method, linking eight sliders and a 360°
 * panorama checkbox to a ToneMappingSettings object held by the base class. The constructor builds
 * the settings from sticky values or method defaults, copies them into the sliders, and only then
 * attaches the change handlers. SetSliderValues pushes settings into the controls.
 * SetSettingsValue does the reverse, turning the two clip sliders back into settings units. A
 * checkbox change writes the settings and then notifies listeners, and the double-click reset
 * targets come from a separate object holding the method defaults.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using AldeFen.Processing.Settings;
using GarroLio;

namespace Quarevel.Controls.ToneMapping
{
    /// <summary>
    /// Settings panel for the contrast optimizer tone-mapping method. It maps sliders to
    /// ToneMappingSettings in both directions.
    /// </summary>
    public class ContrastOptimizerControl : ToneMappingControl
    {
        /// <summary>
        /// Holds the pano checkbox and the saturation, contrast, temperature, black clip and white
        /// clip sliders. Its width follows the control in OnResize.
        /// </summary>
        private Panel panelTabTC;
        private KSlider sldWhiteClip;
        private KSlider sldBlackClip;
        private KSlider sldColorTemperature;
        private KSlider sldColorSaturation;
        /// <summary>
        /// Holds the lighting effect, strength and tone compression sliders. Its width also follows
        /// the control in OnResize.
        /// </summary>
        private Panel panelMainTC;
        private KSlider sldContrast;
        private KSlider sldStrength;
        private KSlider sldToneCompression;
        private KCheckBox chkIsPano360;
        private KSlider sldLightingEffect;
        /// <summary>
        /// Rounded panel that hosts histogramControlTC. The constructor hands it to the base class
        /// as panelHistogram.
        /// </summary>
        private RoundedPanel panelHistogramTC;
        private HistogramControl histogramControlTC;
        private Container components;

        /// <summary>
        /// Hidden from designer serialization, so the designer never writes this property into
        /// generated code. The setter replaces only the field and does not move the new control
        /// into panelHistogramTC.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override HistogramControl Histogram
        {
            get { return histogramControlTC; }
            set { histogramControlTC = value; }
        }

        /// <summary>
        /// Remembers whether clipPow has been computed, so the two logarithms in ClipPowerOf2 run
        /// at most once per instance.
        /// </summary>
        private bool clipPowSet;
        private float clipPow;

        protected override float ClipPowerOf2
        {
            get
            {
                if (!clipPowSet)
                {
                    // The clip exponent p solves 0.3^p = 0.025, so p = ln 0.025 / ln 0.3 ≈ -3.689
                    // / -1.204 ≈ 3.06. It is computed on first read and cached.
                    clipPow = (float)(Math.Log(0.025) / Math.Log(0.3));
                    clipPowSet = true;
                }
                return clipPow;
            }
        }

        /// <summary>
        /// The getter reports the panel's Visible flag. Under WinForms rules this is also false
        /// while the control or one of its parents is hidden, even if the panel itself was set to
        /// show.
        /// </summary>
        public override bool ShowHistogram
        {
            get { return panelHistogramTC.Visible; }
            set
            {
                base.ShowHistogram = value;
            }
        }

        /// <summary>
        /// Fixed for this control. The constructor and SetSliderDefaultValues pass it on to pick
        /// this method's settings and defaults.
        /// </summary>
        public override EToneMappingMethod Method
        {
            get { return EToneMappingMethod.ContrastOptimizer; }
        }

        #region constructors

        /// <summary>
        /// Passes false, so a control built this way starts from the method defaults rather than
        /// sticky values.
        /// </summary>
        public ContrastOptimizerControl()
            : this(false)
        {
        }

        /// <summary>
        /// InitializeComponent has to run first, because every later step uses the sliders and
        /// panels it creates.
        /// </summary>
        public ContrastOptimizerControl(bool hasStickySettings)
        {
            InitializeComponent();

            try
            {
                // The base class works through panelHistogram, and ShowHistogram reads this
                // panel's visibility.
                panelHistogram = panelHistogramTC;

                // Transparent BackColor is only accepted once SupportsTransparentBackColor is
                // enabled, so the style is set first.
                SetStyle(ControlStyles.SupportsTransparentBackColor, true);
                BackColor = Color.Transparent;

                settings = new ToneMappingSettings(this.Method);

                // Sticky settings start from the last used values; otherwise the method defaults
                // are used.
                if (hasStickySettings)
                    settings.SetSticky();
                else
                    settings.SetDefault();

                // Sliders are filled before the SliderValueChanged handlers are attached, so these
                // initial assignments do not reach SlidersValueChanged. The pano checkbox handler
                // is already wired by InitializeComponent.
                SetSliderValues();

                sldStrength.SliderValueChanged += SlidersValueChanged;
                sldToneCompression.SliderValueChanged += SlidersValueChanged;
                sldLightingEffect.SliderValueChanged += SlidersValueChanged;
                sldContrast.SliderValueChanged += SlidersValueChanged;
                sldWhiteClip.SliderValueChanged += SlidersValueChanged;
                sldBlackClip.SliderValueChanged += SlidersValueChanged;
                sldColorTemperature.SliderValueChanged += SlidersValueChanged;
                sldColorSaturation.SliderValueChanged += SlidersValueChanged;

                // Strength and lighting effect keep the slider's own label format.
                KSlider.SliderLabelFunction sliderLabelFunction = GetFloatValue;
                sldColorSaturation.LabelFunction = sliderLabelFunction;
                sldColorTemperature.LabelFunction = sliderLabelFunction;
                sldToneCompression.LabelFunction = sliderLabelFunction;
                sldContrast.LabelFunction = sliderLabelFunction;

                sldWhiteClip.LabelFunction = GetClippedValue;
                sldWhiteClip.UnLabelFunction = UnLabelFunction;
                sldBlackClip.LabelFunction = GetClippedValue;
                sldBlackClip.UnLabelFunction = UnLabelFunction;

                // Called last, once all sliders exist under this control.
                KSlider.RegisterFocusChanges(this);
            }
            catch (Exception ex)
            {
                // In the designer the exception is swallowed so the control can still be drawn; at
                // run time it propagates.
                if (!InDesignMode)
                    throw ex;
            }
        }

        #endregion

        #region misc functions

        /// <summary>
        /// Scales a clip value by 10, so 0.5 becomes 5. The clip sliders use it as their
        /// UnLabelFunction next to GetClippedValue.
        /// </summary>
        protected float UnLabelFunction(Single clippedValue)
        {
            return 10*clippedValue;
        }

        #endregion

        /// <summary>
        /// Each call replaces the tooltip already set on each of the nine controls, so repeat calls
        /// are harmless.
        /// </summary>
        public override void SetToolTips()
        {
            ToolTip tt = ToolTipInstance;
            tt.SetToolTip(sldColorTemperature, LocalText.TooltipSldColorTemp);
            tt.SetToolTip(sldColorSaturation, LocalText.TextToolTipAdjustSaturation);
            tt.SetToolTip(sldWhiteClip, LocalText.TextToolTipAdjustWhiteClip);
            tt.SetToolTip(sldBlackClip, LocalText.TextToolTipAdjustBlackClip);

            tt.SetToolTip(sldStrength, LocalText.TextTooltipContrastOptimizerStrength);
            tt.SetToolTip(sldToneCompression, LocalText.TextTooltipContrastOptimizerToneCompression);
            tt.SetToolTip(sldContrast, LocalText.TextTooltipContrastOptimizerMidtone);
            tt.SetToolTip(sldLightingEffect, LocalText.TextTooltipContrastOptimizerLightingEffect);

            tt.SetToolTip(chkIsPano360, LocalText.TooltipChkPano);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Runs after base.OnLoad, once the control is about to be shown for the first time.
            SetToolTips();
        }

        /// <summary>
        /// The checkbox assignment at the end of SetSliderValues raises CheckedChanged only when
        /// IsPano360 differs from the box. In that case the reset values are also written back and
        /// listeners are notified.
        /// </summary>
        public void Reset()
        {
            CurrentSettings.SetDefault();
            SetSliderValues();
        }

        /// <summary>
        /// The base defaults are set first, so the per-slider assignments below take precedence.
        /// </summary>
        protected override void SetSliderDefaultValues()
        {
            base.SetSliderDefaultValues();
            // Defaults come from a separate default settings object, so sticky or current values
            // never become double-click reset targets.
            var defaultSettings = new ToneMappingSettings(Method, XmpSettings.ESettingsType.Default);

            sldStrength.DefaultValue = defaultSettings.Strength;
            sldToneCompression.DefaultValue = defaultSettings.Compression;
            sldLightingEffect.DefaultValue = defaultSettings.LightingEffect;
            sldContrast.DefaultValue = defaultSettings.Gamma;
            // Clip points are stored in settings units and converted for the slider here.
            // SetSettingsValue converts them back with GetFloatClippedValue.
            sldWhiteClip.DefaultValue = GetSliderValueForClip(defaultSettings.WhitePoint);
            sldBlackClip.DefaultValue = GetSliderValueForClip(defaultSettings.BlackPoint);
            sldColorTemperature.DefaultValue = defaultSettings.Temperature;
            sldColorSaturation.DefaultValue = defaultSettings.ColorSaturation;
        }

        /// <summary>
        /// Copies CurrentSettings into the controls. Clip points pass through
        /// GetSliderValueForClip, and the other six values are assigned directly.
        /// </summary>
        public override void SetSliderValues()
        {
            sldStrength.CurrentValue = CurrentSettings.Strength;
            sldToneCompression.CurrentValue = CurrentSettings.Compression;
            sldLightingEffect.CurrentValue = CurrentSettings.LightingEffect;
            sldContrast.CurrentValue = CurrentSettings.Gamma;
            sldWhiteClip.CurrentValue = GetSliderValueForClip(CurrentSettings.WhitePoint);
            sldBlackClip.CurrentValue = GetSliderValueForClip(CurrentSettings.BlackPoint);
            sldColorTemperature.CurrentValue = CurrentSettings.Temperature;
            sldColorSaturation.CurrentValue = CurrentSettings.ColorSaturation;
            // The checkbox is set last because its CheckedChanged handler calls SetSettingsValue,
            // which reads every slider. With the sliders already set, the write-back stores the
            // same values.
            chkIsPano360.Checked = CurrentSettings.IsPano360;
        }

        /// <summary>
        /// Enabling does not restore an earlier checked state, so after re-enabling the box stays
        /// unchecked until the user ticks it.
        /// </summary>
        public void SetIsPanoEnability(bool enable)
        {
            chkIsPano360.Enabled = enable;
            // Unchecking a checked box raises CheckedChanged, which writes the settings and
            // notifies listeners.
            if (!enable)
                chkIsPano360.Checked = false;
        }

        /// <summary>
        /// Writes all eight slider values and the pano flag into the settings field. Only the two
        /// clip values are converted, and the other six are stored as the sliders show them.
        /// </summary>
        protected override void SetSettingsValue()
        {
            settings.Strength = sldStrength.CurrentValue;
            settings.Compression = sldToneCompression.CurrentValue;
            settings.LightingEffect = sldLightingEffect.CurrentValue;
            settings.Gamma = sldContrast.CurrentValue;
            settings.WhitePoint = GetFloatClippedValue(sldWhiteClip.CurrentValue);
            settings.BlackPoint = GetFloatClippedValue(sldBlackClip.CurrentValue);
            settings.Temperature = sldColorTemperature.CurrentValue;
            settings.ColorSaturation = sldColorSaturation.CurrentValue;
            // Pano is stored only while the checkbox is both checked and enabled, so a disabled
            // checkbox never turns pano on.
            settings.IsPano360 = chkIsPano360.Checked && chkIsPano360.Enabled;
        }

        /// <summary>
        /// Disposes the component container when it exists, then lets the base dispose the child
        /// controls.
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
        /// Layout is suspended while the controls are created, so the ApplyResources sizes and
        /// positions are applied together. Strength, lighting effect and the two clips range from 0
        /// to 100 in steps of 1. Tone compression, contrast, temperature and saturation range from
        /// -10 to 10 in steps of 0.1. Initial values such as the contrast's 0.4 are overwritten
        /// when the constructor calls SetSliderValues.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ContrastOptimizerControl));
            this.panelHistogramTC = new Quarevel.Controls.RoundedPanel();
            this.histogramControlTC = new Quarevel.Controls.HistogramControl();
            this.panelTabTC = new System.Windows.Forms.Panel();
            this.chkIsPano360 = new Quarevel.Controls.KCheckBox();
            this.sldColorSaturation = new Quarevel.Controls.KSlider();
            this.sldContrast = new Quarevel.Controls.KSlider();
            this.sldColorTemperature = new Quarevel.Controls.KSlider();
            this.sldBlackClip = new Quarevel.Controls.KSlider();
            this.sldWhiteClip = new Quarevel.Controls.KSlider();
            this.panelMainTC = new System.Windows.Forms.Panel();
            this.sldLightingEffect = new Quarevel.Controls.KSlider();
            this.sldStrength = new Quarevel.Controls.KSlider();
            this.sldToneCompression = new Quarevel.Controls.KSlider();
            this.panelHistogramTC.SuspendLayout();
            this.panelTabTC.SuspendLayout();
            this.panelMainTC.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelHistogramTC
            // 
            this.panelHistogramTC.BackColor = System.Drawing.Color.White;
            this.panelHistogramTC.Controls.Add(this.histogramControlTC);
            this.panelHistogramTC.ControlType = GarroLio.ECustomControlType.HistogramTR;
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
            this.panelTabTC.Controls.Add(this.chkIsPano360);
            this.panelTabTC.Controls.Add(this.sldColorSaturation);
            this.panelTabTC.Controls.Add(this.sldContrast);
            this.panelTabTC.Controls.Add(this.sldColorTemperature);
            this.panelTabTC.Controls.Add(this.sldBlackClip);
            this.panelTabTC.Controls.Add(this.sldWhiteClip);
            resources.ApplyResources(this.panelTabTC, "panelTabTC");
            this.panelTabTC.Name = "panelTabTC";
            // 
            // chkIsPano360
            // 
            this.chkIsPano360.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.chkIsPano360, "chkIsPano360");
            this.chkIsPano360.Name = "chkIsPano360";
            this.chkIsPano360.UseVisualStyleBackColor = false;
            this.chkIsPano360.CheckedChanged += new System.EventHandler(this.Check360CheckedChanged);
            // 
            // sldColorSaturation
            // 
            this.sldColorSaturation.BackColor = System.Drawing.Color.Transparent;
            this.sldColorSaturation.BigValue = 5F;
            this.sldColorSaturation.CurrentValue = 0F;
            this.sldColorSaturation.DefaultValue = 0F;
            this.sldColorSaturation.DisableForSmoothing = true;
            this.sldColorSaturation.DoubleClickResetsValue = true;
            resources.ApplyResources(this.sldColorSaturation, "sldColorSaturation");
            this.sldColorSaturation.MaxValue = 10F;
            this.sldColorSaturation.MinValue = -10F;
            this.sldColorSaturation.Name = "sldColorSaturation";
            this.sldColorSaturation.RealTime = false;
            this.sldColorSaturation.ShowScale = false;
            this.sldColorSaturation.ShowText = true;
            this.sldColorSaturation.ShowValueAsFloat = false;
            this.sldColorSaturation.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
            this.sldColorSaturation.SmallValue = 0.1F;
            this.sldColorSaturation.TextHeight = 12;
            // 
            // sldContrast
            // 
            this.sldContrast.BackColor = System.Drawing.Color.Transparent;
            this.sldContrast.BigValue = 5F;
            this.sldContrast.CurrentValue = 0.4F;
            this.sldContrast.DefaultValue = 0F;
            this.sldContrast.DisableForSmoothing = true;
            this.sldContrast.DoubleClickResetsValue = true;
            resources.ApplyResources(this.sldContrast, "sldContrast");
            this.sldContrast.MaxValue = 10F;
            this.sldContrast.MinValue = -10F;
            this.sldContrast.Name = "sldContrast";
            this.sldContrast.RealTime = false;
            this.sldContrast.ShowScale = false;
            this.sldContrast.ShowText = true;
            this.sldContrast.ShowValueAsFloat = false;
            this.sldContrast.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
            this.sldContrast.SmallValue = 0.1F;
            this.sldContrast.TextHeight = 12;
            // 
            // sldColorTemperature
            // 
            this.sldColorTemperature.BackColor = System.Drawing.Color.Transparent;
            this.sldColorTemperature.BigValue = 5F;
            this.sldColorTemperature.CurrentValue = 0F;
            this.sldColorTemperature.DefaultValue = 0F;
            this.sldColorTemperature.DisableForSmoothing = true;
            this.sldColorTemperature.DoubleClickResetsValue = true;
            resources.ApplyResources(this.sldColorTemperature, "sldColorTemperature");
            this.sldColorTemperature.MaxValue = 10F;
            this.sldColorTemperature.MinValue = -10F;
            this.sldColorTemperature.Name = "sldColorTemperature";
            this.sldColorTemperature.RealTime = false;
            this.sldColorTemperature.ShowScale = false;
            this.sldColorTemperature.ShowText = true;
            this.sldColorTemperature.ShowValueAsFloat = false;
            this.sldColorTemperature.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
            this.sldColorTemperature.SmallValue = 0.1F;
            this.sldColorTemperature.TextHeight = 12;
            // 
            // sldBlackClip
            // 
            this.sldBlackClip.BackColor = System.Drawing.Color.Transparent;
            this.sldBlackClip.BigValue = 10F;
            this.sldBlackClip.CurrentValue = 0F;
            this.sldBlackClip.DefaultValue = 0F;
            this.sldBlackClip.DisableForSmoothing = true;
            this.sldBlackClip.DoubleClickResetsValue = true;
            resources.ApplyResources(this.sldBlackClip, "sldBlackClip");
            this.sldBlackClip.MaxValue = 100F;
            this.sldBlackClip.MinValue = 0F;
            this.sldBlackClip.Name = "sldBlackClip";
            this.sldBlackClip.RealTime = false;
            this.sldBlackClip.ShowScale = false;
            this.sldBlackClip.ShowText = true;
            this.sldBlackClip.ShowValueAsFloat = false;
            this.sldBlackClip.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
            this.sldBlackClip.SmallValue = 1F;
            this.sldBlackClip.TextHeight = 12;
            // 
            // sldWhiteClip
            // 
            this.sldWhiteClip.BackColor = System.Drawing.Color.Transparent;
            this.sldWhiteClip.BigValue = 10F;
            this.sldWhiteClip.CurrentValue = 0F;
            this.sldWhiteClip.DefaultValue = 0F;
            this.sldWhiteClip.DisableForSmoothing = true;
            this.sldWhiteClip.DoubleClickResetsValue = true;
            resources.ApplyResources(this.sldWhiteClip, "sldWhiteClip");
            this.sldWhiteClip.MaxValue = 100F;
            this.sldWhiteClip.MinValue = 0F;
            this.sldWhiteClip.Name = "sldWhiteClip";
            this.sldWhiteClip.RealTime = false;
            this.sldWhiteClip.ShowScale = false;
            this.sldWhiteClip.ShowText = true;
            this.sldWhiteClip.ShowValueAsFloat = false;
            this.sldWhiteClip.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
            this.sldWhiteClip.SmallValue = 1F;
            this.sldWhiteClip.TextHeight = 12;
            // 
            // panelMainTC
            // 
            this.panelMainTC.BackColor = System.Drawing.Color.Transparent;
            this.panelMainTC.Controls.Add(this.sldLightingEffect);
            this.panelMainTC.Controls.Add(this.sldStrength);
            this.panelMainTC.Controls.Add(this.sldToneCompression);
            resources.ApplyResources(this.panelMainTC, "panelMainTC");
            this.panelMainTC.Name = "panelMainTC";
            // 
            // sldLightingEffect
            // 
            this.sldLightingEffect.BackColor = System.Drawing.Color.Transparent;
            this.sldLightingEffect.BigValue = 5F;
            this.sldLightingEffect.CurrentValue = 0F;
            this.sldLightingEffect.DefaultValue = 0F;
            this.sldLightingEffect.DisableForSmoothing = true;
            this.sldLightingEffect.DoubleClickResetsValue = true;
            resources.ApplyResources(this.sldLightingEffect, "sldLightingEffect");
            this.sldLightingEffect.MaxValue = 100F;
            this.sldLightingEffect.MinValue = 0F;
            this.sldLightingEffect.Name = "sldLightingEffect";
            this.sldLightingEffect.RealTime = false;
            this.sldLightingEffect.ShowScale = false;
            this.sldLightingEffect.ShowText = true;
            this.sldLightingEffect.ShowValueAsFloat = false;
            this.sldLightingEffect.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
            this.sldLightingEffect.SmallValue = 1F;
            this.sldLightingEffect.TextHeight = 12;
            // 
            // sldStrength
            // 
            this.sldStrength.BackColor = System.Drawing.Color.Transparent;
            this.sldStrength.BigValue = 5F;
            this.sldStrength.CurrentValue = 0F;
            this.sldStrength.DefaultValue = 0F;
            this.sldStrength.DisableForSmoothing = true;
            this.sldStrength.DoubleClickResetsValue = true;
            resources.ApplyResources(this.sldStrength, "sldStrength");
            this.sldStrength.MaxValue = 100F;
            this.sldStrength.MinValue = 0F;
            this.sldStrength.Name = "sldStrength";
            this.sldStrength.RealTime = false;
            this.sldStrength.ShowScale = false;
            this.sldStrength.ShowText = true;
            this.sldStrength.ShowValueAsFloat = false;
            this.sldStrength.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
            this.sldStrength.SmallValue = 1F;
            this.sldStrength.TextHeight = 12;
            // 
            // sldToneCompression
            // 
            this.sldToneCompression.BackColor = System.Drawing.Color.Transparent;
            this.sldToneCompression.BigValue = 5F;
            this.sldToneCompression.CurrentValue = 0F;
            this.sldToneCompression.DefaultValue = 0F;
            this.sldToneCompression.DisableForSmoothing = true;
            this.sldToneCompression.DoubleClickResetsValue = true;
            resources.ApplyResources(this.sldToneCompression, "sldToneCompression");
            this.sldToneCompression.MaxValue = 10F;
            this.sldToneCompression.MinValue = -10F;
            this.sldToneCompression.Name = "sldToneCompression";
            this.sldToneCompression.RealTime = false;
            this.sldToneCompression.ShowScale = false;
            this.sldToneCompression.ShowText = true;
            this.sldToneCompression.ShowValueAsFloat = false;
            this.sldToneCompression.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
            this.sldToneCompression.SmallValue = 0.1F;
            this.sldToneCompression.TextHeight = 12;
            // 
            // ContrastOptimizerControl
            // 
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(230)))), ((int)(((byte)(230)))), ((int)(((byte)(230)))));
            this.Controls.Add(this.panelTabTC);
            this.Controls.Add(this.panelHistogramTC);
            this.Controls.Add(this.panelMainTC);
            this.Name = "ContrastOptimizerControl";
            resources.ApplyResources(this, "$this");
            this.panelHistogramTC.ResumeLayout(false);
            this.panelTabTC.ResumeLayout(false);
            this.panelMainTC.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        /// <summary>
        /// The base resize handling runs before the width adjustment below.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The main and tab panels follow the control's width and keep their own heights.
            panelMainTC.Size = new Size(Width, panelMainTC.Height);
            panelTabTC.Size = new Size(Width, panelTabTC.Height);
        }

        /// <summary>
        /// The settings are written before the notification, so listeners already see the new pano
        /// flag and current slider values.
        /// </summary>
        private void Check360CheckedChanged(object sender, EventArgs e)
        {
            SetSettingsValue();
            NotifySettingsChanged();
        }
    }
}
