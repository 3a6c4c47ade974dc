/*
 * Configures Details Enhancer tone mapping through a panel of sliders, a panorama check box, a
 * light-smoothing child control and two collapsible sections. The constructor loads sticky or
 * default settings and writes them into the sliders. It then hooks the sliders, wires the
 * sections' expand events and restores their expanded state from the registry. In the other
 * direction, SetSettingsValue converts slider positions back into settings, and the pano and
 * light-smoothing handlers call it before NotifySettingsChanged. While SetSliderValues writes the
 * controls, those two handlers are detached so that partly updated sliders are never read back
 * into settings.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GarroLio;
using AldeFen.Processing.Settings;

namespace Quarevel.Controls.ToneMapping
{
	/// <summary>
	/// UserControl to configure tone mapping with method "Details Enhancer"
	/// </summary>
	public class DetailsEnhancerControl : ToneMappingControl
	{

		#region DE Controls

		private KSlider sldWhitePointDE;
		private KSlider sldBlackPointDE;
		private KSlider sldGammaDE;
		private KSlider sldTemperatureDE;
		private KSlider sldSatHighDE;
		private KSlider sldSatShadDE;
		private KSlider sldMicroContrastDE;
		private KSlider sldMicroSmoothingDE;
		private KSlider sldHighSmoothDE;
		private KSlider sldShadSmoothDE;
		private KSlider sldShadClipDE;
		private RoundedPanel panelHistogramDE;
		private HistogramControl histogramControlDE;
		#endregion

		/// <summary>
		/// Raised whenever DR's advanced expanded/collapsed state changes.
		/// </summary>
		public event EventHandler ExpandedStateChanged;

		private System.ComponentModel.Container components;
		private bool manualLight;
		private KCheckBox chkIsPano360;
		private bool restoringStickySettings;
		private KSlider sldStrengthDE;
		private KSlider sldColorSaturationDE;
		private KSlider sldLuminosityDE;
		private DisclosureControl dclAdditionalSettings;
		private DisclosureControl dclAdvancedSettings;
		private LightSmoothingControl ctrlLightSmoothing;
		private KSlider sldSmoothing;
		/// <summary>
		/// Button captions for the two sections; ExpandedChanged swaps between the closed and
		/// expanded text of each.
		/// </summary>
		private string txtMoreClosed;
		private string txtMoreExpanded;
		private string txtAdvClosed;
		private string txtAdvExpanded;

		public LightSmoothingControl LightingAdjustmentsControl
		{
			get { return ctrlLightSmoothing; }
		}

		
		#region DE Properties
		/// <summary>
		/// Give the left and right disclosure controls the same text color.
		/// </summary>
		public Color DisclosureControlsForeColor
		{
			// The getter reads only the Additional section, which matches the Advanced one as long
			// as the colour is set through this property.
			get { return dclAdditionalSettings.ButtonForeColor; }
			set { dclAdditionalSettings.ButtonForeColor= dclAdvancedSettings.ButtonForeColor = value; }			
		}

		/// <summary>
		/// Lazy cache for ClipPowerOf2: clipPowSet records that clipPow has been computed.
		/// </summary>
		private bool clipPowSet;
		private float clipPow;
		protected override float ClipPowerOf2
		{
			get
			{
				if(!clipPowSet)
				{
					// The exponent p for which 0.3^p = 0.025, which is about 3.064. It is computed
					// once and then returned from the cache.
					clipPow = (float)(Math.Log(0.025)/Math.Log(0.3));
					clipPowSet = true;
				}
				return clipPow;
			}
		}
		
		public int LightSmoothing
		{
			get { return	ctrlLightSmoothing.LightSmoothing; }
			set
			{
				// Every write raises manualLight, including the write that SetSliderValues makes
				// when loading settings.
				manualLight = true;
				ctrlLightSmoothing.LightSmoothing= value;
			}
		}

		/// <summary>
		/// Gets or sets the histogram hosted by this control.
		/// </summary>
		/// <value>Histogram hosted by this control.</value>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override HistogramControl Histogram
		{
			get { return histogramControlDE; }
			set { histogramControlDE = value; }
		}
		
		/// <summary>
		/// Gets or sets whether the histogram should be hidden or shown.
		/// </summary>
		/// <value>A flag indicating whether the histogram hosted by this control should be visible.</value>
		public override bool ShowHistogram
		{
			get
			{
				// Reads the same panel that the constructor assigns to panelHistogram.
				return panelHistogramDE.Visible;
				
			}
			set
			{
				base.ShowHistogram = value;
			}
		}

		/// <summary>
		/// Gets the tone mapping method represented by the control.
		/// </summary>
		/// <remarks>
		/// This property is supposed to defined in base classes.
		/// </remarks>
    public override EToneMappingMethod Method { get { return EToneMappingMethod.DetailEnhancer; } }
    #endregion
    
		/// <summary>
		/// Kept so SetSliderDefaultValues can build default settings for the same document type.
		/// </summary>
		private EHdrDocumentType documentType;
		public DetailsEnhancerControl()
      : this(false, EHdrDocumentType.Hdr) 
		{
		}

    /// <summary>
    /// Starts from default settings, not sticky ones.
    /// </summary>
    public DetailsEnhancerControl(EHdrDocumentType docType)
      : this(false, docType) 
    {
    }

    #region Light Smoothing
    /// <summary>
    /// Holds name for the values of the ComboBox
    /// </summary>
    readonly string[] LightSmoothingValues = new string[]
    {
      LocalText.TextCmbTmVeryLow, LocalText.TextCmbTmLow, LocalText.TextCmbTmMediuum,
      LocalText.TextCmbTmHigh, LocalText.TextCmbTmVeryHigh,
    };

    int lastSmoothingValue = 4;
    #endregion

    public DetailsEnhancerControl(bool hasStickySettings, EHdrDocumentType docType)
		{
			documentType = docType;
			InitializeComponent();

			// These need to be in the code here, rather
			// than in InitializeComponent, because the expand
			// button margins aren't visible in the WinForms
			// Designer, and when InitializeComponent is run,
			// these Margins properties are reset to zero un-
			// doing any changes made in the designer.  Ho-hum.
			Padding buttonMargins = new Padding(5, 0, 0, 0);
			dclAdditionalSettings.SetExpandButtonMargins(buttonMargins);
			dclAdvancedSettings.SetExpandButtonMargins(buttonMargins);
			// The sections and the histogram are left out of tab order; ExpandedChanged later
			// makes a section a tab stop only while it is expanded.
			dclAdvancedSettings.TabStop = 
				dclAdditionalSettings.TabStop = 
				panelHistogramDE.TabStop = 
				histogramControlDE.TabStop = false;

			dclAdditionalSettings.ButtonText = LocalText.TextSectionMoreTextShow;
			dclAdvancedSettings.ButtonText = LocalText.TextSectionAdvancedTextShow;

			// The closed captions are captured after the assignments above, so they equal the
			// initial button text.
			txtMoreClosed = dclAdditionalSettings.ButtonText;
			txtMoreExpanded = LocalText.TextSectionMoreTextHide;

			txtAdvClosed = dclAdvancedSettings.ButtonText;
			txtAdvExpanded = LocalText.TextSectionAdvancedTextHide;

			// The smoothing slider belongs to the light-smoothing child; this control hooks it,
			// labels it and reads it as one of its own.
			sldSmoothing = ctrlLightSmoothing.SmoothingSlider;

			// This is an ugly hack to adjust the horizontal layout of the
			// controls when I was using the standard ToneMappingControl
			// and the second-level DisclosureControl as child datacontainers.
			// Now I've replaced them with a single DisclosureControl, so
			// this will be displaced.  For the near term, horizontal
			// layout is as it seems best for controls directly in the
			// DisclosureControl, and the indented layout with the lablels
			// outside is necessary when it's in the ToneMappingControl.

			foreach(Control c in Controls)
			{
				var dc= c as DisclosureControl;
				if(dc == null) continue;
				foreach(Control sc in c.Controls)
				{
					var s= sc as KSlider;
					if(s == null) continue;
					// Only sliders placed directly inside a top-level DisclosureControl move 10
					// pixels left; sliders outside the sections keep their position.
					sc.Left-= 10;
				}
			}			

			try
			{
				// Hands the histogram panel to the base class, which ShowHistogram relies on.
				panelHistogram= panelHistogramDE;

				//we set the dummy values quickly to allow the slider to work properly
				SetStyle(ControlStyles.SupportsTransparentBackColor, true);
				// WinForms rejects a transparent BackColor unless SupportsTransparentBackColor is
				// set first, so the SetStyle call must come before this line.
				BackColor= Color.Transparent;

				// Settings must exist before SetSliderValues, which reads them to position every
				// slider.
				settings= new ToneMappingSettings(EToneMappingMethod.DetailEnhancer, docType);
				if(hasStickySettings)
					settings.SetSticky();
				else
					settings.SetDefault();

				SetSliderValues();

				// Hooks are attached after the initial values are written, so those writes cannot
				// reach SlidersValueChanged through these subscriptions.
				SetSliderHooks();

        // Each clip and gamma slider gets a label function paired with its inverse. Strength,
        // colour saturation and the highlight and shadow smoothing and clipping sliders get no
        // label function here.
        sldWhitePointDE.LabelFunction = GetClippedValue;
        sldWhitePointDE.UnLabelFunction = GetSliderValueForClip;
        sldBlackPointDE.LabelFunction = GetClippedValue;
        sldBlackPointDE.UnLabelFunction = GetSliderValueForClip;
        sldGammaDE.LabelFunction = GetGammaValue;
        sldGammaDE.UnLabelFunction = GetSliderValueForGamma;

        KSlider.SliderLabelFunction floatLabelFunc = GetFloatValue;
        sldLuminosityDE.LabelFunction = floatLabelFunc;
        sldTemperatureDE.LabelFunction = floatLabelFunc;
        sldSatHighDE.LabelFunction = floatLabelFunc;
        sldSatShadDE.LabelFunction = floatLabelFunc;			
        sldMicroSmoothingDE.LabelFunction = floatLabelFunc;			
        sldSmoothing.LabelFunction = floatLabelFunc;			
        sldMicroContrastDE.LabelFunction = floatLabelFunc;

        SetSmoothingEnability();

				// Subscribed before ReadStickySettings, and the restoringStickySettings flag keeps
				// the restore from writing the same values back to the registry.
				dclAdditionalSettings.ExpandedChanged+= ExpandedChanged;
				dclAdvancedSettings.ExpandedChanged+= ExpandedChanged;

				ReadStickySettings();
      }
			catch (Exception)
			{
        // Errors are swallowed only in the designer, so a broken setup still fails at run time.
        if (!InDesignMode) throw;
      }
    }

		/// <summary>
		/// The first call also takes the place of the pano subscription made in
		/// InitializeComponent: SetSliderValues first removes it and then adds it back here, so
		/// exactly one subscription remains.
		/// </summary>
		protected void RegisterSettingsChangedHook()
		{
			ctrlLightSmoothing.LightSmoothingChanged+= LightCheckedChanged;
			chkIsPano360.CheckedChanged+= Check360CheckedChanged;
		}

		protected void UnRegisterSettingsChangedHook()
		{
			ctrlLightSmoothing.LightSmoothingChanged-= LightCheckedChanged;
			chkIsPano360.CheckedChanged-= Check360CheckedChanged;
		}

		
		/// <summary>
		/// Called from OnLoad, once the ToolTip instance is available.
		/// </summary>
		public override void SetToolTips()
		{
			var toolTip = ToolTipInstance;
			toolTip.SetToolTip(sldStrengthDE, LocalText.TooltipSldStrength);
			toolTip.SetToolTip(sldLuminosityDE, LocalText.TooltipSldLumin);
			toolTip.SetToolTip(sldColorSaturationDE, LocalText.TextHlpTmSat);
			toolTip.SetToolTip(sldMicroContrastDE, LocalText.TooltipSldMC);
			toolTip.SetToolTip(sldSmoothing, LocalText.TextHlpTmSmooth);

			toolTip.SetToolTip(sldWhitePointDE, LocalText.TooltipWhitePoint);
			toolTip.SetToolTip(sldBlackPointDE, LocalText.TooltipBlackPoint);
			toolTip.SetToolTip(sldGammaDE, LocalText.TooltipGamma);
			toolTip.SetToolTip(sldTemperatureDE, LocalText.TooltipSldColorTemp);
			toolTip.SetToolTip(sldSatHighDE, LocalText.TooltipSldSatHL);
			toolTip.SetToolTip(sldSatShadDE, LocalText.TooltipSldSatSH);
			toolTip.SetToolTip(sldMicroSmoothingDE, LocalText.TextHlpTmMs);
			toolTip.SetToolTip(sldHighSmoothDE, LocalText.TooltipSldHL);
			toolTip.SetToolTip(sldShadSmoothDE, LocalText.TooltipSldShS); 
			toolTip.SetToolTip(sldShadClipDE, LocalText.TooltipSldShC);
            toolTip.SetToolTip(sldColorSaturationDE, LocalText.TooltipColorSaturation);
			toolTip.SetToolTip(chkIsPano360, LocalText.TooltipChkPano);
            // The same ToolTip instance is shared with the light-smoothing child.
            ctrlLightSmoothing.SetToolTips(toolTip);
		}

		private void SetSliderHooks()
		{
			// All fifteen sliders, including the borrowed smoothing slider, share one handler.
			sldStrengthDE.SliderValueChanged += new KSlider.SliderValueHandler(SlidersValueChanged);
			sldColorSaturationDE.SliderValueChanged += new KSlider.SliderValueHandler(SlidersValueChanged);
			sldLuminosityDE.SliderValueChanged += new KSlider.SliderValueHandler(SlidersValueChanged);
			sldWhitePointDE.SliderValueChanged += new KSlider.SliderValueHandler(SlidersValueChanged);
			sldBlackPointDE.SliderValueChanged += new KSlider.SliderValueHandler(SlidersValueChanged);
			sldGammaDE.SliderValueChanged += new KSlider.SliderValueHandler(SlidersValueChanged);
			sldTemperatureDE.SliderValueChanged += new KSlider.SliderValueHandler(SlidersValueChanged);
			sldSatHighDE.SliderValueChanged += new KSlider.SliderValueHandler(SlidersValueChanged);
			sldSatShadDE.SliderValueChanged += new KSlider.SliderValueHandler(SlidersValueChanged);
			sldMicroContrastDE.SliderValueChanged += new KSlider.SliderValueHandler(SlidersValueChanged);
			sldMicroSmoothingDE.SliderValueChanged += new KSlider.SliderValueHandler(SlidersValueChanged);
			sldHighSmoothDE.SliderValueChanged += new KSlider.SliderValueHandler(SlidersValueChanged);
			sldShadSmoothDE.SliderValueChanged += new KSlider.SliderValueHandler(SlidersValueChanged);
			sldShadClipDE.SliderValueChanged += new KSlider.SliderValueHandler(SlidersValueChanged);
			sldSmoothing.SliderValueChanged += new KSlider.SliderValueHandler(SlidersValueChanged);

			// Performance critical Slider interactions
			KSlider.RegisterFocusChanges(this);
		}

		protected override void SetSliderDefaultValues()
		{
			base.SetSliderDefaultValues();
			// A fresh default object is built, so the current settings are left untouched.
			var defaultSettings = new ToneMappingSettings(EToneMappingMethod.DetailEnhancer, ToneMappingSettings.ESettingsType.Default, documentType);
			sldStrengthDE.DefaultValue = defaultSettings.Strength;
			sldColorSaturationDE.DefaultValue = defaultSettings.ColorSaturation;
			sldLuminosityDE.DefaultValue = defaultSettings.Luminosity;
			sldWhitePointDE.DefaultValue = GetSliderValueForClip(defaultSettings.WhitePoint);
			sldBlackPointDE.DefaultValue = GetSliderValueForClip(defaultSettings.BlackPoint);
			// Uses the same gamma-to-slider conversion as SetSliderValues, so default and current
			// positions share a scale.
			sldGammaDE.DefaultValue = 50 * (1 - (float)(Math.Log(defaultSettings.Gamma) / Math.Log(2.0)));
			sldTemperatureDE.DefaultValue = defaultSettings.Temperature;
			sldSatHighDE.DefaultValue = defaultSettings.SaturationHighlights;
			sldSatShadDE.DefaultValue = defaultSettings.SaturationShadows;
			sldMicroContrastDE.DefaultValue = defaultSettings.MicroContrast;
			sldMicroSmoothingDE.DefaultValue = defaultSettings.MicroSmoothing;
            sldHighSmoothDE.DefaultValue = defaultSettings.HighlightsSmoothing;
            sldShadSmoothDE.DefaultValue = defaultSettings.ShadowsSmoothing;
            sldShadClipDE.DefaultValue = defaultSettings.ShadowsClipping;
            sldSmoothing.DefaultValue = defaultSettings.Smoothing;
		}

		/// <summary>
		/// Resets the options to use defaults.
		/// </summary>
		public void Reset()
		{
			// reset the xmp to use the default for the image
			CurrentSettings.SetDefault();
			// update the slider values to display the current xmp
			SetSliderValues();		
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			SetToolTips();			
		}

		#region Sticky Settings
		/// <summary>
		/// Read "sticky" settings from the registry
		/// </summary>
		protected void ReadStickySettings()
		{
			try
			{
				// The finally block clears the flag even if a registry read throws, so later
				// expand changes are still saved.
				restoringStickySettings= true;
				dclAdditionalSettings.Expanded= RegistryAccess.ToneMappingAdditionalSettingsDisclosed;
				dclAdvancedSettings.Expanded= RegistryAccess.ToneMappingAdvancedSettingsDisclosed;
			}
			finally
			{
				restoringStickySettings= false;
			}
		}

		/// <summary>
		/// Save "sticky" settings to the registry.
		/// </summary>
		protected void SaveStickySettings()
		{
			// Avoid saving state when restoring sticky settings from
			// the registry, to avoid unnecessary registry access.
			if(!restoringStickySettings)
			{
				// Called from ExpandedChanged after every expand or collapse.
				RegistryAccess.ToneMappingAdditionalSettingsDisclosed = dclAdditionalSettings.Expanded;
				RegistryAccess.ToneMappingAdvancedSettingsDisclosed = dclAdvancedSettings.Expanded;
			}
		}
		#endregion

		public override void SetSliderValues()
		{
			try
			{
				//disable hooks:
				UnRegisterSettingsChangedHook();

				sldStrengthDE.CurrentValue = CurrentSettings.Strength;
				sldColorSaturationDE.CurrentValue = CurrentSettings.ColorSaturation;
				sldLuminosityDE.CurrentValue = CurrentSettings.Luminosity;
				// Clip values are stored in settings units and shown through the clip conversion;
				// SetSettingsValue applies the inverse.
				sldWhitePointDE.CurrentValue = GetSliderValueForClip(CurrentSettings.WhitePoint);
				sldBlackPointDE.CurrentValue = GetSliderValueForClip(CurrentSettings.BlackPoint);
				// slider = 50·(1 − log2 gamma). For example, gamma 1 gives 50, gamma 2 gives 0 and
				// gamma 0.5 gives 100.
				sldGammaDE.CurrentValue = 50 * (1 - (float) (Math.Log(CurrentSettings.Gamma)/Math.Log(2.0)));				
				sldTemperatureDE.CurrentValue = CurrentSettings.Temperature;			
				sldSatHighDE.CurrentValue = CurrentSettings.SaturationHighlights;
				sldSatShadDE.CurrentValue = CurrentSettings.SaturationShadows;
				sldMicroContrastDE.CurrentValue = CurrentSettings.MicroContrast;
				sldMicroSmoothingDE.CurrentValue = CurrentSettings.MicroSmoothing;
				sldHighSmoothDE.CurrentValue = CurrentSettings.HighlightsSmoothing;
				sldShadSmoothDE.CurrentValue = CurrentSettings.ShadowsSmoothing;
				sldShadClipDE.CurrentValue = CurrentSettings.ShadowsClipping;
				chkIsPano360.Checked = CurrentSettings.IsPano360;
				
				
				// IsPreset is written before LightSmoothing, the same order that SetSettingsValue
				// keeps.
				ctrlLightSmoothing.IsPreset = settings.IsSmoothingLight;
				LightSmoothing = (int)CurrentSettings.LightSmoothing;

			    sldSmoothing.CurrentValue = CurrentSettings.Smoothing;
			}
			finally
			{
				// Runs even if a setting read throws, so the pano and light handlers are always
				// reattached.
				RegisterSettingsChangedHook();	// re-enable events				
			}
		}

		protected override void SetSettingsValue()
		{
			// Reads every control back into settings. It is called by the pano and light handlers
			// and overrides the base hook used for slider changes.
			settings.Strength= sldStrengthDE.CurrentValue;
			settings.ColorSaturation= sldColorSaturationDE.CurrentValue;
			lastSmoothingValue= LightSmoothing;
			settings.Luminosity= sldLuminosityDE.CurrentValue;

			settings.WhitePoint= GetFloatClippedValue(sldWhitePointDE.CurrentValue);
			settings.BlackPoint = GetFloatClippedValue(sldBlackPointDE.CurrentValue);
			// The inverse of the SetSliderValues mapping: gamma = 2^((50 − slider)/50). A slider
			// at 0 gives 2, 50 gives 1 and the maximum of 125 gives about 0.354.
			settings.Gamma = (float) Math.Exp((50 - sldGammaDE.CurrentValue) * Math.Log(2.0) / 50);
			settings.Temperature= sldTemperatureDE.CurrentValue;
			settings.SaturationHighlights = sldSatHighDE.CurrentValue;
			settings.SaturationShadows = sldSatShadDE.CurrentValue;
			settings.MicroContrast = sldMicroContrastDE.CurrentValue;
			settings.MicroSmoothing = sldMicroSmoothingDE.CurrentValue;
			settings.HighlightsSmoothing = sldHighSmoothDE.CurrentValue;
			settings.ShadowsSmoothing = sldShadSmoothDE.CurrentValue;
			settings.ShadowsClipping = sldShadClipDE.CurrentValue;
			// A disabled check box never turns panorama mode on, even if it is still checked.
			settings.IsPano360 = chkIsPano360.Checked && chkIsPano360.Enabled;
			settings.IsSmoothingLight = ctrlLightSmoothing.IsPreset;
		    settings.Smoothing = sldSmoothing.CurrentValue;
			// lightSmoothing must be set after IsSmoothingLight
			settings.LightSmoothing = LightSmoothing;
		}

		#region Event Handlers

		public void SetIsPanoEnability(bool enable)
		{
			chkIsPano360.Enabled = enable;
			// Unchecking raises CheckedChanged only when the box was checked, and that pushes the
			// change to settings and notifies listeners.
			if (!enable) chkIsPano360.Checked = false;
		}
		#endregion Event Handlers


		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DetailsEnhancerControl));
			this.sldHighSmoothDE = new Quarevel.Controls.KSlider();
			this.sldShadSmoothDE = new Quarevel.Controls.KSlider();
			this.sldShadClipDE = new Quarevel.Controls.KSlider();
			this.sldMicroContrastDE = new Quarevel.Controls.KSlider();
			this.sldMicroSmoothingDE = new Quarevel.Controls.KSlider();
			this.sldWhitePointDE = new Quarevel.Controls.KSlider();
			this.sldBlackPointDE = new Quarevel.Controls.KSlider();
			this.sldGammaDE = new Quarevel.Controls.KSlider();
			this.sldTemperatureDE = new Quarevel.Controls.KSlider();
			this.sldSatHighDE = new Quarevel.Controls.KSlider();
			this.sldSatShadDE = new Quarevel.Controls.KSlider();
			this.panelHistogramDE = new Quarevel.Controls.RoundedPanel();
			this.histogramControlDE = new Quarevel.Controls.HistogramControl();
			this.chkIsPano360 = new Quarevel.Controls.KCheckBox();
			this.sldStrengthDE = new Quarevel.Controls.KSlider();
			this.sldColorSaturationDE = new Quarevel.Controls.KSlider();
			this.sldLuminosityDE = new Quarevel.Controls.KSlider();
			this.dclAdditionalSettings = new Quarevel.Controls.DisclosureControl();
			this.dclAdvancedSettings = new Quarevel.Controls.DisclosureControl();
			this.ctrlLightSmoothing = new Quarevel.Controls.ToneMapping.LightSmoothingControl();
			this.panelHistogramDE.SuspendLayout();
			this.dclAdditionalSettings.SuspendLayout();
			this.dclAdvancedSettings.SuspendLayout();
			this.SuspendLayout();
			// 
			// sldHighSmoothDE
			// 
			this.sldHighSmoothDE.BackColor = System.Drawing.Color.Transparent;
			this.sldHighSmoothDE.BigValue = 10F;
			this.sldHighSmoothDE.CurrentValue = 0F;
			this.sldHighSmoothDE.DefaultValue = 0F;
			this.sldHighSmoothDE.DisableForSmoothing = true;
			this.sldHighSmoothDE.DoubleClickResetsValue = true;
			resources.ApplyResources(this.sldHighSmoothDE, "sldHighSmoothDE");
			this.sldHighSmoothDE.MaxValue = 100F;
			this.sldHighSmoothDE.MinValue = 0F;
			this.sldHighSmoothDE.Name = "sldHighSmoothDE";
			this.sldHighSmoothDE.ShowScale = false;
			this.sldHighSmoothDE.ShowText = true;
			this.sldHighSmoothDE.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
			this.sldHighSmoothDE.SmallValue = 1F;
			this.sldHighSmoothDE.TextHeight = 12;
			// 
			// sldShadSmoothDE
			// 
			this.sldShadSmoothDE.BackColor = System.Drawing.Color.Transparent;
			this.sldShadSmoothDE.BigValue = 10F;
			this.sldShadSmoothDE.CurrentValue = 0F;
			this.sldShadSmoothDE.DefaultValue = 0F;
			this.sldShadSmoothDE.DisableForSmoothing = true;
			this.sldShadSmoothDE.DoubleClickResetsValue = true;
			resources.ApplyResources(this.sldShadSmoothDE, "sldShadSmoothDE");
			this.sldShadSmoothDE.MaxValue = 100F;
			this.sldShadSmoothDE.MinValue = 0F;
			this.sldShadSmoothDE.Name = "sldShadSmoothDE";
			this.sldShadSmoothDE.ShowScale = false;
			this.sldShadSmoothDE.ShowText = true;
			this.sldShadSmoothDE.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
			this.sldShadSmoothDE.SmallValue = 1F;
			this.sldShadSmoothDE.TextHeight = 12;
			// 
			// sldShadClipDE
			// 
			this.sldShadClipDE.BackColor = System.Drawing.Color.Transparent;
			this.sldShadClipDE.BigValue = 10F;
			this.sldShadClipDE.CurrentValue = 0F;
			this.sldShadClipDE.DefaultValue = 0F;
			this.sldShadClipDE.DisableForSmoothing = true;
			this.sldShadClipDE.DoubleClickResetsValue = true;
			resources.ApplyResources(this.sldShadClipDE, "sldShadClipDE");
			this.sldShadClipDE.MaxValue = 100F;
			this.sldShadClipDE.MinValue = 0F;
			this.sldShadClipDE.Name = "sldShadClipDE";
			this.sldShadClipDE.ShowScale = false;
			this.sldShadClipDE.ShowText = true;
			this.sldShadClipDE.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
			this.sldShadClipDE.SmallValue = 1F;
			this.sldShadClipDE.TextHeight = 12;
			// 
			// sldMicroContrastDE
			// 
			this.sldMicroContrastDE.BackColor = System.Drawing.Color.Transparent;
			this.sldMicroContrastDE.BigValue = 4F;
			this.sldMicroContrastDE.CurrentValue = 0F;
			this.sldMicroContrastDE.DefaultValue = 0F;
			this.sldMicroContrastDE.DisableForSmoothing = true;
			this.sldMicroContrastDE.DoubleClickResetsValue = true;
			resources.ApplyResources(this.sldMicroContrastDE, "sldMicroContrastDE");
			this.sldMicroContrastDE.MaxValue = 10F;
			this.sldMicroContrastDE.MinValue = -10F;
			this.sldMicroContrastDE.Name = "sldMicroContrastDE";
			this.sldMicroContrastDE.ShowScale = false;
			this.sldMicroContrastDE.ShowText = true;
			this.sldMicroContrastDE.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
			this.sldMicroContrastDE.SmallValue = 0.1F;
			this.sldMicroContrastDE.TextHeight = 12;
			// 
			// sldMicroSmoothingDE
			// 
			this.sldMicroSmoothingDE.BackColor = System.Drawing.Color.Transparent;
			this.sldMicroSmoothingDE.BigValue = 5F;
			this.sldMicroSmoothingDE.CurrentValue = 0.4F;
			this.sldMicroSmoothingDE.DefaultValue = 0F;
			this.sldMicroSmoothingDE.DisableForSmoothing = true;
			this.sldMicroSmoothingDE.DoubleClickResetsValue = true;
			resources.ApplyResources(this.sldMicroSmoothingDE, "sldMicroSmoothingDE");
			this.sldMicroSmoothingDE.MaxValue = 30F;
			this.sldMicroSmoothingDE.MinValue = 0F;
			this.sldMicroSmoothingDE.Name = "sldMicroSmoothingDE";
			this.sldMicroSmoothingDE.ShowScale = false;
			this.sldMicroSmoothingDE.ShowText = true;
			this.sldMicroSmoothingDE.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
			this.sldMicroSmoothingDE.SmallValue = 0.1F;
			this.sldMicroSmoothingDE.TextHeight = 12;
			// 
			// sldWhitePointDE
			// 
			this.sldWhitePointDE.BackColor = System.Drawing.Color.Transparent;
			this.sldWhitePointDE.BigValue = 10F;
			this.sldWhitePointDE.CurrentValue = 0.4F;
			this.sldWhitePointDE.DefaultValue = 0F;
			this.sldWhitePointDE.DisableForSmoothing = true;
			this.sldWhitePointDE.DoubleClickResetsValue = true;
			resources.ApplyResources(this.sldWhitePointDE, "sldWhitePointDE");
			this.sldWhitePointDE.MaxValue = 100F;
			this.sldWhitePointDE.MinValue = 0F;
			this.sldWhitePointDE.Name = "sldWhitePointDE";
			this.sldWhitePointDE.ShowScale = false;
			this.sldWhitePointDE.ShowText = true;
			this.sldWhitePointDE.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
			this.sldWhitePointDE.SmallValue = 1F;
			this.sldWhitePointDE.TextHeight = 12;
			// 
			// sldBlackPointDE
			// 
			this.sldBlackPointDE.BackColor = System.Drawing.Color.Transparent;
			this.sldBlackPointDE.BigValue = 10F;
			this.sldBlackPointDE.CurrentValue = 0F;
			this.sldBlackPointDE.DefaultValue = 0F;
			this.sldBlackPointDE.DisableForSmoothing = true;
			this.sldBlackPointDE.DoubleClickResetsValue = true;
			resources.ApplyResources(this.sldBlackPointDE, "sldBlackPointDE");
			this.sldBlackPointDE.MaxValue = 100F;
			this.sldBlackPointDE.MinValue = 0F;
			this.sldBlackPointDE.Name = "sldBlackPointDE";
			this.sldBlackPointDE.ShowScale = false;
			this.sldBlackPointDE.ShowText = true;
			this.sldBlackPointDE.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
			this.sldBlackPointDE.SmallValue = 1F;
			this.sldBlackPointDE.TextHeight = 12;
			// 
			// sldGammaDE
			// 
			this.sldGammaDE.BackColor = System.Drawing.Color.Transparent;
			this.sldGammaDE.BigValue = 10F;
			this.sldGammaDE.CurrentValue = 0.4F;
			this.sldGammaDE.DefaultValue = 0F;
			this.sldGammaDE.DisableForSmoothing = true;
			this.sldGammaDE.DoubleClickResetsValue = true;
			resources.ApplyResources(this.sldGammaDE, "sldGammaDE");
			this.sldGammaDE.MaxValue = 125F;
			this.sldGammaDE.MinValue = 0F;
			this.sldGammaDE.Name = "sldGammaDE";
			this.sldGammaDE.ShowScale = false;
			this.sldGammaDE.ShowText = true;
			this.sldGammaDE.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
			this.sldGammaDE.SmallValue = 1F;
			this.sldGammaDE.TextHeight = 12;
			// 
			// sldTemperatureDE
			// 
			this.sldTemperatureDE.BackColor = System.Drawing.Color.Transparent;
			this.sldTemperatureDE.BigValue = 4F;
			this.sldTemperatureDE.CurrentValue = 0F;
			this.sldTemperatureDE.DefaultValue = 0F;
			this.sldTemperatureDE.DisableForSmoothing = true;
			this.sldTemperatureDE.DoubleClickResetsValue = true;
			resources.ApplyResources(this.sldTemperatureDE, "sldTemperatureDE");
			this.sldTemperatureDE.MaxValue = 10F;
			this.sldTemperatureDE.MinValue = -10F;
			this.sldTemperatureDE.Name = "sldTemperatureDE";
			this.sldTemperatureDE.ShowScale = false;
			this.sldTemperatureDE.ShowText = true;
			this.sldTemperatureDE.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
			this.sldTemperatureDE.SmallValue = 0.1F;
			this.sldTemperatureDE.TextHeight = 12;
			// 
			// sldSatHighDE
			// 
			this.sldSatHighDE.BackColor = System.Drawing.Color.Transparent;
			this.sldSatHighDE.BigValue = 4F;
			this.sldSatHighDE.CurrentValue = 0F;
			this.sldSatHighDE.DefaultValue = 0F;
			this.sldSatHighDE.DisableForSmoothing = true;
			this.sldSatHighDE.DoubleClickResetsValue = true;
			resources.ApplyResources(this.sldSatHighDE, "sldSatHighDE");
			this.sldSatHighDE.MaxValue = 10F;
			this.sldSatHighDE.MinValue = -10F;
			this.sldSatHighDE.Name = "sldSatHighDE";
			this.sldSatHighDE.ShowScale = false;
			this.sldSatHighDE.ShowText = true;
			this.sldSatHighDE.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
			this.sldSatHighDE.SmallValue = 0.1F;
			this.sldSatHighDE.TextHeight = 12;
			// 
			// sldSatShadDE
			// 
			this.sldSatShadDE.BackColor = System.Drawing.Color.Transparent;
			this.sldSatShadDE.BigValue = 10F;
			this.sldSatShadDE.CurrentValue = 0F;
			this.sldSatShadDE.DefaultValue = 0F;
			this.sldSatShadDE.DisableForSmoothing = true;
			this.sldSatShadDE.DoubleClickResetsValue = true;
			resources.ApplyResources(this.sldSatShadDE, "sldSatShadDE");
			this.sldSatShadDE.MaxValue = 10F;
			this.sldSatShadDE.MinValue = -10F;
			this.sldSatShadDE.Name = "sldSatShadDE";
			this.sldSatShadDE.ShowScale = false;
			this.sldSatShadDE.ShowText = true;
			this.sldSatShadDE.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
			this.sldSatShadDE.SmallValue = 0.1F;
			this.sldSatShadDE.TextHeight = 12;
			// 
			// panelHistogramDE
			// 
			this.panelHistogramDE.BackColor = System.Drawing.Color.White;
			this.panelHistogramDE.Controls.Add(this.histogramControlDE);
			this.panelHistogramDE.ControlType = GarroLio.ECustomControlType.Input;
			resources.ApplyResources(this.panelHistogramDE, "panelHistogramDE");
			this.panelHistogramDE.Name = "panelHistogramDE";
			// 
			// histogramControlDE
			// 
			this.histogramControlDE.BackColor = System.Drawing.Color.Transparent;
			this.histogramControlDE.Border = Quarevel.Controls.EHistogramBorder.NoBorder;
			this.histogramControlDE.BorderColor = System.Drawing.Color.Yellow;
			this.histogramControlDE.ImageSize = new System.Drawing.Size(0, 0);
			this.histogramControlDE.ImageValues = null;
			resources.ApplyResources(this.histogramControlDE, "histogramControlDE");
			this.histogramControlDE.Name = "histogramControlDE";
			this.histogramControlDE.Values = null;
			this.histogramControlDE.ValuesLimit = 256;
			// 
			// chkIsPano360
			// 
			this.chkIsPano360.BackColor = System.Drawing.Color.Transparent;
			resources.ApplyResources(this.chkIsPano360, "chkIsPano360");
			this.chkIsPano360.Name = "chkIsPano360";
			this.chkIsPano360.UseVisualStyleBackColor = false;
			this.chkIsPano360.CheckedChanged += new System.EventHandler(this.Check360CheckedChanged);
			// 
			// sldStrengthDE
			// 
			this.sldStrengthDE.BackColor = System.Drawing.Color.Transparent;
			this.sldStrengthDE.BigValue = 10F;
			this.sldStrengthDE.CurrentValue = 0.4F;
			this.sldStrengthDE.DefaultValue = 0F;
			this.sldStrengthDE.DisableForSmoothing = true;
			this.sldStrengthDE.DoubleClickResetsValue = true;
			resources.ApplyResources(this.sldStrengthDE, "sldStrengthDE");
			this.sldStrengthDE.MaxValue = 100F;
			this.sldStrengthDE.MinValue = 0F;
			this.sldStrengthDE.Name = "sldStrengthDE";
			this.sldStrengthDE.ShowScale = false;
			this.sldStrengthDE.ShowText = true;
			this.sldStrengthDE.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
			this.sldStrengthDE.SmallValue = 1F;
			this.sldStrengthDE.TextHeight = 12;
			// 
			// sldColorSaturationDE
			// 
			this.sldColorSaturationDE.BackColor = System.Drawing.Color.Transparent;
			this.sldColorSaturationDE.BigValue = 10F;
			this.sldColorSaturationDE.CurrentValue = 0.4F;
			this.sldColorSaturationDE.DefaultValue = 0F;
			this.sldColorSaturationDE.DisableForSmoothing = true;
			this.sldColorSaturationDE.DoubleClickResetsValue = true;
			resources.ApplyResources(this.sldColorSaturationDE, "sldColorSaturationDE");
			this.sldColorSaturationDE.MaxValue = 100F;
			this.sldColorSaturationDE.MinValue = 0F;
			this.sldColorSaturationDE.Name = "sldColorSaturationDE";
			this.sldColorSaturationDE.ShowScale = false;
			this.sldColorSaturationDE.ShowText = true;
			this.sldColorSaturationDE.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
			this.sldColorSaturationDE.SmallValue = 1F;
			this.sldColorSaturationDE.TextHeight = 12;
			// 
			// sldLuminosityDE
			// 
			this.sldLuminosityDE.BackColor = System.Drawing.Color.Transparent;
			this.sldLuminosityDE.BigValue = 4F;
			this.sldLuminosityDE.CurrentValue = 0F;
			this.sldLuminosityDE.DefaultValue = 0F;
			this.sldLuminosityDE.DisableForSmoothing = true;
			this.sldLuminosityDE.DoubleClickResetsValue = true;
			resources.ApplyResources(this.sldLuminosityDE, "sldLuminosityDE");
			this.sldLuminosityDE.MaxValue = 10F;
			this.sldLuminosityDE.MinValue = -10F;
			this.sldLuminosityDE.Name = "sldLuminosityDE";
			this.sldLuminosityDE.ShowScale = false;
			this.sldLuminosityDE.ShowText = true;
			this.sldLuminosityDE.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
			this.sldLuminosityDE.SmallValue = 0.1F;
			this.sldLuminosityDE.TextHeight = 12;
			// 
			// dclAdditionalSettings
			// 
			this.dclAdditionalSettings.BackColor = System.Drawing.Color.Transparent;
			this.dclAdditionalSettings.ButtonSize = new System.Drawing.Size(224, 20);
			resources.ApplyResources(this.dclAdditionalSettings, "dclAdditionalSettings");
			this.dclAdditionalSettings.Controls.Add(this.sldBlackPointDE);
			this.dclAdditionalSettings.Controls.Add(this.sldWhitePointDE);
			this.dclAdditionalSettings.Controls.Add(this.sldGammaDE);
			this.dclAdditionalSettings.Controls.Add(this.sldTemperatureDE);
			this.dclAdditionalSettings.Controls.Add(this.sldHighSmoothDE);
			this.dclAdditionalSettings.Expanded = false;
			this.dclAdditionalSettings.ImageIcon = null;
			this.dclAdditionalSettings.Name = "dclAdditionalSettings";
			this.dclAdditionalSettings.ShowIcon = false;
			this.dclAdditionalSettings.SizeOriginal = new System.Drawing.Size(284, 240);
			this.dclAdditionalSettings.Tag = "Hide More Options";
			// 
			// dclAdvancedSettings
			// 
			this.dclAdvancedSettings.BackColor = System.Drawing.Color.Transparent;
			this.dclAdvancedSettings.ButtonSize = new System.Drawing.Size(224, 20);
			resources.ApplyResources(this.dclAdvancedSettings, "dclAdvancedSettings");
			this.dclAdvancedSettings.Controls.Add(this.sldMicroSmoothingDE);
			this.dclAdvancedSettings.Controls.Add(this.sldShadSmoothDE);
			this.dclAdvancedSettings.Controls.Add(this.sldShadClipDE);
			this.dclAdvancedSettings.Controls.Add(this.chkIsPano360);
			this.dclAdvancedSettings.Controls.Add(this.sldSatHighDE);
			this.dclAdvancedSettings.Controls.Add(this.sldSatShadDE);
			this.dclAdvancedSettings.Expanded = false;
			this.dclAdvancedSettings.ImageIcon = null;
			this.dclAdvancedSettings.Name = "dclAdvancedSettings";
			this.dclAdvancedSettings.ShowIcon = false;
			this.dclAdvancedSettings.SizeOriginal = new System.Drawing.Size(284, 264);
			this.dclAdvancedSettings.Tag = "Hide Advanced Options";
			// 
			// ctrlLightSmoothing
			// 
			this.ctrlLightSmoothing.BackColor = System.Drawing.Color.FromArgb(96, 96, 96);
			this.ctrlLightSmoothing.IsPreset = true;
			this.ctrlLightSmoothing.LightSmoothing = 4;
			resources.ApplyResources(this.ctrlLightSmoothing, "ctrlLightSmoothing");
			this.ctrlLightSmoothing.Name = "ctrlLightSmoothing";
			// 
			// DetailsEnhancerControl
			// 
			this.BackColor = System.Drawing.Color.FromArgb(230, 230, 230);
			this.Controls.Add(this.ctrlLightSmoothing);
			this.Controls.Add(this.dclAdvancedSettings);
			this.Controls.Add(this.dclAdditionalSettings);
			this.Controls.Add(this.sldLuminosityDE);
			this.Controls.Add(this.sldColorSaturationDE);
			this.Controls.Add(this.sldStrengthDE);
			this.Controls.Add(this.panelHistogramDE);
			this.Controls.Add(this.sldMicroContrastDE);
			resources.ApplyResources(this, "$this");
			this.Name = "DetailsEnhancerControl";
			this.panelHistogramDE.ResumeLayout(false);
			this.dclAdditionalSettings.ResumeLayout(false);
			this.dclAdvancedSettings.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion


		/// <summary>
		/// Event handler for Pano check box changes
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Check360CheckedChanged(object sender, EventArgs e)
		{
			// Rebuilds all settings from the controls before notifying, so listeners see a
			// consistent snapshot.
			SetSettingsValue();
			NotifySettingsChanged();
		}

		#region event handlers

		private void expandedChanging(object sender, System.EventArgs e)
		{
			// when in the process of expanding/collapsing
			//  (we need this to disable dependent events or set properties to reduce the intermediate operations)
		}

		private void ExpandedChanged(object sender, System.EventArgs e)
		{
			// Only the two sections subscribe to this handler, so sender is always one of them.
			DisclosureControl disclosureControl= (DisclosureControl) sender;

			// Spread out or squash down the controls to fit the 
			// expanded or collapsed disclosure controls.
			var deltaHeight = disclosureControl.GetSize(disclosureControl.Expanded).Height 
				- disclosureControl.GetSize(!disclosureControl.Expanded).Height;
			// Controls[0] seeds the search for the lowest bottom edge; the control always has
			// children.
			Control bottomControl= Controls[0];
			foreach(Control c in Controls)
			{
				// Moves every control that starts below the section's top by the height change.
				// For example, if the expanded height is 240 and the collapsed height is 20, the
				// controls shift 220 pixels down on expand and 220 pixels up on collapse.
				if(c.Top > disclosureControl.Top)
				{
					c.Top += deltaHeight;
				}

				if(c.Bottom > bottomControl.Bottom)
				{
					bottomControl = c;
				}
			}

			// Resize the control appropriately.
			Size = new Size(Size.Width, bottomControl.Bottom);
			// Refreshing the parent redraws the area that the resized control vacated or now
			// covers.
			if (Parent != null)
			{
				Parent.Refresh();
			}

			// Record the expanded state as it changes.
			SaveStickySettings();

			// Set the expander button text on the top and advanced buttons.
			if(disclosureControl == dclAdditionalSettings)
			{
				// Keeps each section's caption matched to its state, using the texts captured in
				// the constructor.
				disclosureControl.ButtonText= disclosureControl.Expanded ? txtMoreExpanded : txtMoreClosed;
			}

			if(disclosureControl == dclAdvancedSettings)
			{
				disclosureControl.ButtonText= disclosureControl.Expanded ? txtAdvExpanded : txtAdvClosed;
			}

			// A collapsed section is skipped in tab order.
			disclosureControl.TabStop= disclosureControl.Expanded;

			// Listeners receive null instead of EventArgs.
			if(ExpandedStateChanged != null)
			{
				ExpandedStateChanged(this, null);
			}
		}
		#endregion


		#region Smoothing Handling
		/// <summary>
		/// Set whether certain slider controls are enabled based on mutual exclusions
		/// </summary>
		private void SetSmoothingEnability()
		{
		}

		#endregion

		/// <summary>
		/// Event handler from settingsChanged from light smoothing
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void LightCheckedChanged(object sender, EventArgs e)
		{
			SetSmoothingEnability();
			// Settings are updated before the notification so that listeners read the new
			// light-smoothing values.
			SetSettingsValue();
			NotifySettingsChanged();
		}
	}
}
