/*
 * Edits the Realistic blending values of one held BlendingSettings through six float sliders and a
 * panorama checkbox. Values flow from settings to controls through SetSliderValues and
 * SetSliderValuesFromSettings, and from controls to settings through SetSettingsValue, which the
 * checkbox handler calls before NotifySettingsChanged. The constructor builds a Sticky or Default
 * settings object and fills the controls before any slider handler exists. OnLoad then sets the
 * double-click defaults, attaches the slider handlers and registers the tooltips once. The
 * checkbox handler is wired in InitializeComponent, so it is live from construction onward, and
 * SetIsPanoEnability moves onto the UI thread before touching the box.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using AldeFen;
using GarroLio;
using AldeFen.Processing;
using Quarevel.Controls;
using System.Resources;
using Quarevel.Controls.Blending;
using AldeFen.Processing.Settings;

namespace Quarevel.Controls.Blending {
	/// <summary>
	/// Settings panel for the Realistic blending mode. It keeps six sliders and the 360° checkbox
	/// in step with one BlendingSettings object.
	/// </summary>
	public class RealisticSlidersControl : ProcessingSettingsControl
	{
		private System.Windows.Forms.Panel pnlMain;
		/// <summary>
		/// Sharpness runs from 0 to 10 and the other five sliders from -10 to 10, as set in
		/// InitializeComponent, each with steps of 0.1 and 3.
		/// </summary>
		private KSlider sldColorSaturation;
		private KSlider sldStrength;
		private KSlider sldSharpness;
		private KSlider sldHighlights;
		private KSlider sldShadows;
		private KCheckBox chkImage360;
		private System.ComponentModel.Container components = null;
		private KSlider sldMidtone;

		/// <summary>
		/// The constructor creates this object and the CurrentSettings setter replaces it;
		/// SetSettingsValue and Reset change it in place.
		/// </summary>
		private BlendingSettings settings;
		/// <summary>
		/// Stays false until SetToolTips first registers the tooltips.
		/// </summary>
		private bool tpSet;


		/// <summary>
		/// Hidden keeps the designer from writing this property into InitializeComponent. Assigning
		/// pushes the new object's values onto the controls, and a null value would throw inside
		/// SetSliderValues.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BlendingSettings CurrentSettings{
			get{ return settings; }
			set{	
				settings = value; 
				SetSliderValues(); 
			}
		}

		/// <summary>
		/// These properties read and write slider positions only; the held settings follow only
		/// when SetSettingsValue runs.
		/// </summary>
		public float ColorSaturation{
			get{ return sldColorSaturation.CurrentValue; }
			set{ sldColorSaturation.CurrentValue = value; }
		}
		public float Strength{
			get{ return sldStrength.CurrentValue; }
			set{ sldStrength.CurrentValue = value; }
		}
		public float Shadows{
			get{ return sldShadows.CurrentValue; }
			set{ sldShadows.CurrentValue = value; }
		}
		public float Midtone{
			get{ return sldMidtone.CurrentValue; }
			set{ sldMidtone.CurrentValue = value; }
		}
		public float Highlights{
			get{ return sldHighlights.CurrentValue; }
			set{ sldHighlights.CurrentValue = value; }
		}
		public float Sharpness{
			get{ return sldSharpness.CurrentValue; }
			set{ sldSharpness.CurrentValue = value; }
		}

		/// <summary>
		/// Assigning a value that differs from the box's state changes Checked, which runs
		/// Image360CheckedChanged.
		/// </summary>
		public bool Is360{
			get{ return chkImage360.Checked; }
			set{ chkImage360.Checked = value; }
		}

        public RealisticSlidersControl()
            : this(false)
        {
        }
        /// <summary>
        /// With hasStickySettings true the held settings start from SetSticky, otherwise from
        /// SetDefault; the parameterless constructor passes false.
        /// </summary>
        public RealisticSlidersControl(bool hasStickySettings)
        {
            InitializeComponent();

            // This must run before SetSliderValues, which reads CurrentSettings and would hit a
            // null settings object otherwise.
            settings = new BlendingSettings(EBlendingType.Realistic);
            if (hasStickySettings)
            {
                settings.SetSticky();
            }
            else
            {
                settings.SetDefault();
            }
            
            // InitializeSliderValues loads Default values, and SetSliderValues then overwrites
            // them with the held settings. The checkbox handler is already attached, so a checkbox
            // change in either step runs Image360CheckedChanged.
            InitializeSliderValues();
            SetSliderValues();

            // Only these three sliders get their text from LocalText here; the other three keep
            // whatever InitializeComponent gave them.
            sldColorSaturation.Text = LocalText.TextEFC_SliderColorSaturation;
            sldSharpness.Text = LocalText.TextEFC_SliderSharpness;
            sldStrength.Text = LocalText.TextEFC_SliderStrength;

            // One label delegate is shared by all six sliders.
            KSlider.SliderLabelFunction floatLabelFunction
                = new KSlider.SliderLabelFunction(GetFloatValue);
            sldStrength.LabelFunction = floatLabelFunction;
            sldMidtone.LabelFunction = floatLabelFunction;   
            sldColorSaturation.LabelFunction = floatLabelFunction;
            sldSharpness.LabelFunction = floatLabelFunction;
            sldShadows.LabelFunction = floatLabelFunction;
            sldHighlights.LabelFunction = floatLabelFunction;    
        }
        /// <summary>
        /// tpSet makes the tooltips register once, even though OnLoad calls this every time the
        /// control loads.
        /// </summary>
        public override void SetToolTips()
        {
            if (tpSet)
            {
                return;
            }
            // One text goes to each of the six sliders and one to the checkbox.
            ToolTip tp = ToolTipInstance;
            tp.SetToolTip(sldStrength, LocalText.TextRealisticDepth);
            tp.SetToolTip(sldHighlights, LocalText.TextRealisticHL);
            tp.SetToolTip(sldShadows, LocalText.TextRealisticSH);
            tp.SetToolTip(sldMidtone, LocalText.TextToolTipRealisticMidtone);
            tp.SetToolTip(sldSharpness, LocalText.TextToolTipAdjustSharpness);
            tp.SetToolTip(sldColorSaturation, LocalText.TextToolTipAdjustSaturation);
            tp.SetToolTip(chkImage360, LocalText.TooltipChkPano);

            tpSet = true;
        }

		/// <summary>
		/// Restores the Default values inside the held settings object, then copies them onto the
		/// sliders and the checkbox.
		/// </summary>
		public void Reset()
		{
			// The held object is reset in place, not replaced, so CurrentSettings still returns
			// the same reference.
			settings.SetDefault();
			// Passing the held object means that a checkbox change here writes the same default
			// values back into it.
			SetSliderValuesFromSettings( settings );
		}

        /// <summary>
        /// Double-click resets a slider to its DefaultValue. Midtone is not set here, so it keeps
        /// its designer default of 0.
        /// </summary>
        protected override void SetSliderDefaultValues()
        {
            // A fresh Default object is used, so Sticky values in the held settings never become
            // the double-click target.
            BlendingSettings defaultSettings = new BlendingSettings(
                EBlendingType.Realistic,
                BlendingSettings.ESettingsType.Default);
            sldColorSaturation.DefaultValue = defaultSettings.RealisticColorSaturation;
            sldStrength.DefaultValue = defaultSettings.RealisticStrength;
            sldShadows.DefaultValue = defaultSettings.RealisticShadows;
            sldHighlights.DefaultValue = defaultSettings.RealisticHighlights;
            sldSharpness.DefaultValue = defaultSettings.RealisticSharpness;
        }

		/// <summary>
		/// Its result is overwritten right away by SetSliderValues in the constructor.
		/// </summary>
		private void InitializeSliderValues()
		{
			BlendingSettings defaultSettings = new BlendingSettings(
				EBlendingType.Realistic,
				BlendingSettings.ESettingsType.Default);

            this.SetSliderValuesFromSettings(defaultSettings);
		}

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            // This runs on every load and sets the double-click targets before the handlers are
            // attached.
            SetSliderDefaultValues();
            // Handlers are attached only on load, so the values set in the constructor run no
            // SlidersValueChanged handler.
            sldMidtone.SliderValueChanged += new KSlider.SliderValueHandler(SlidersValueChanged);
            sldColorSaturation.SliderValueChanged += new KSlider.SliderValueHandler(SlidersValueChanged);
            sldStrength.SliderValueChanged += new KSlider.SliderValueHandler(SlidersValueChanged);
            sldShadows.SliderValueChanged += new KSlider.SliderValueHandler(SlidersValueChanged);
            sldHighlights.SliderValueChanged += new KSlider.SliderValueHandler(SlidersValueChanged);
            sldSharpness.SliderValueChanged += new KSlider.SliderValueHandler(SlidersValueChanged);

            KSlider.RegisterFocusChanges(this);
            SetToolTips();
        }

		/// <summary>
		/// Is360 is assigned last. If it changes, CheckedChanged copies every slider back into the
		/// held settings, so the sliders must already hold the new values.
		/// </summary>
		public void SetSliderValuesFromSettings(BlendingSettings settings)
		{
			// The parameter hides the field, so every read here comes from the argument, which may
			// be a different object from the held settings.
			Midtone = settings.RealisticMidtone;
			ColorSaturation = settings.RealisticColorSaturation;
			Strength = settings.RealisticStrength;
			Highlights = settings.RealisticHighlights;
			Shadows = settings.RealisticShadows;
			Sharpness = settings.RealisticSharpness;
			Is360 = settings.AdjustIs360;
		}


        /// <summary>
        /// Matches the signature of SetIsPanoEnability, so the method can pass itself to Invoke.
        /// </summary>
        delegate void BoolHandler(bool b);
		/// <summary>
		/// Callable from any thread. Invoke runs it on the UI thread and waits for it to finish.
		/// </summary>
		public void SetIsPanoEnability(bool enable)
		{
			if ( this.InvokeRequired )
			{
				// On the UI thread the repeated call finds InvokeRequired false and goes on to the
				// assignments below.
				this.Invoke(new BoolHandler(SetIsPanoEnability), new object[] { enable });
				return;
			}
			// Disabling alone leaves the check state as it is; only the branch below clears it.
			chkImage360.Enabled = enable;
			// Unchecking raises CheckedChanged when the box was checked. That writes all current
			// slider values into the settings and sends a change notification.
			if (!enable)
			{
				chkImage360.Checked = false;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RealisticSlidersControl));
			this.pnlMain = new System.Windows.Forms.Panel();
			this.sldMidtone = new Quarevel.Controls.KSlider();
			this.sldShadows = new Quarevel.Controls.KSlider();
			this.sldHighlights = new Quarevel.Controls.KSlider();
			this.sldSharpness = new Quarevel.Controls.KSlider();
			this.sldStrength = new Quarevel.Controls.KSlider();
			this.sldColorSaturation = new Quarevel.Controls.KSlider();
			this.chkImage360 = new Quarevel.Controls.KCheckBox();
			this.pnlMain.SuspendLayout();
			this.SuspendLayout();
			// 
			// pnlMain
			// 
			this.pnlMain.BackColor = System.Drawing.Color.Transparent;
			this.pnlMain.Controls.Add(this.sldMidtone);
			this.pnlMain.Controls.Add(this.sldShadows);
			this.pnlMain.Controls.Add(this.sldHighlights);
			this.pnlMain.Controls.Add(this.sldSharpness);
			this.pnlMain.Controls.Add(this.sldStrength);
			this.pnlMain.Controls.Add(this.sldColorSaturation);
			this.pnlMain.Controls.Add(this.chkImage360);
			resources.ApplyResources(this.pnlMain, "pnlMain");
			this.pnlMain.Name = "pnlMain";
			// 
			// sldMidtone
			// 
			this.sldMidtone.BackColor = System.Drawing.Color.Transparent;
			this.sldMidtone.BigValue = 3F;
			this.sldMidtone.CurrentValue = 0F;
			this.sldMidtone.DefaultValue = 0F;
			this.sldMidtone.DisableForSmoothing = true;
			this.sldMidtone.DoubleClickResetsValue = true;
			resources.ApplyResources(this.sldMidtone, "sldMidtone");
			this.sldMidtone.MaxValue = 10F;
			this.sldMidtone.MinValue = -10F;
			this.sldMidtone.Name = "sldMidtone";
			this.sldMidtone.RealTime = false;
			this.sldMidtone.ShowScale = false;
			this.sldMidtone.ShowText = true;
			this.sldMidtone.ShowValueAsFloat = false;
			this.sldMidtone.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
			this.sldMidtone.SmallValue = 0.1F;
			this.sldMidtone.TextHeight = 15;
			// 
			// sldShadows
			// 
			this.sldShadows.BackColor = System.Drawing.Color.Transparent;
			this.sldShadows.BigValue = 3F;
			this.sldShadows.CurrentValue = 0F;
			this.sldShadows.DefaultValue = 0F;
			this.sldShadows.DisableForSmoothing = true;
			this.sldShadows.DoubleClickResetsValue = true;
			resources.ApplyResources(this.sldShadows, "sldShadows");
			this.sldShadows.MaxValue = 10F;
			this.sldShadows.MinValue = -10F;
			this.sldShadows.Name = "sldShadows";
			this.sldShadows.RealTime = false;
			this.sldShadows.ShowScale = false;
			this.sldShadows.ShowText = true;
			this.sldShadows.ShowValueAsFloat = false;
			this.sldShadows.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
			this.sldShadows.SmallValue = 0.1F;
			this.sldShadows.TextHeight = 15;
			// 
			// sldHighlights
			// 
			this.sldHighlights.BackColor = System.Drawing.Color.Transparent;
			this.sldHighlights.BigValue = 3F;
			this.sldHighlights.CurrentValue = 0F;
			this.sldHighlights.DefaultValue = 0F;
			this.sldHighlights.DisableForSmoothing = true;
			this.sldHighlights.DoubleClickResetsValue = true;
			resources.ApplyResources(this.sldHighlights, "sldHighlights");
			this.sldHighlights.MaxValue = 10F;
			this.sldHighlights.MinValue = -10F;
			this.sldHighlights.Name = "sldHighlights";
			this.sldHighlights.RealTime = false;
			this.sldHighlights.ShowScale = false;
			this.sldHighlights.ShowText = true;
			this.sldHighlights.ShowValueAsFloat = false;
			this.sldHighlights.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
			this.sldHighlights.SmallValue = 0.1F;
			this.sldHighlights.TextHeight = 15;
			// 
			// sldSharpness
			// 
			this.sldSharpness.BackColor = System.Drawing.Color.Transparent;
			this.sldSharpness.BigValue = 3F;
			this.sldSharpness.CurrentValue = 0F;
			this.sldSharpness.DefaultValue = 0F;
			this.sldSharpness.DisableForSmoothing = true;
			this.sldSharpness.DoubleClickResetsValue = true;
			resources.ApplyResources(this.sldSharpness, "sldSharpness");
			this.sldSharpness.MaxValue = 10F;
			this.sldSharpness.MinValue = 0F;
			this.sldSharpness.Name = "sldSharpness";
			this.sldSharpness.RealTime = false;
			this.sldSharpness.ShowScale = false;
			this.sldSharpness.ShowText = true;
			this.sldSharpness.ShowValueAsFloat = false;
			this.sldSharpness.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
			this.sldSharpness.SmallValue = 0.1F;
			this.sldSharpness.TextHeight = 15;
			// 
			// sldStrength
			// 
			this.sldStrength.BackColor = System.Drawing.Color.Transparent;
			this.sldStrength.BigValue = 3F;
			this.sldStrength.CurrentValue = 0F;
			this.sldStrength.DefaultValue = 0F;
			this.sldStrength.DisableForSmoothing = true;
			this.sldStrength.DoubleClickResetsValue = true;
			resources.ApplyResources(this.sldStrength, "sldStrength");
			this.sldStrength.MaxValue = 10F;
			this.sldStrength.MinValue = -10F;
			this.sldStrength.Name = "sldStrength";
			this.sldStrength.RealTime = false;
			this.sldStrength.ShowScale = false;
			this.sldStrength.ShowText = true;
			this.sldStrength.ShowValueAsFloat = false;
			this.sldStrength.SliderSize = Quarevel.Controls.KSlider.ESliderSize.Normal;
			this.sldStrength.SmallValue = 0.1F;
			this.sldStrength.TextHeight = 15;
			// 
			// sldColorSaturation
			// 
			this.sldColorSaturation.BackColor = System.Drawing.Color.Transparent;
			this.sldColorSaturation.BigValue = 3F;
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
			this.sldColorSaturation.TextHeight = 15;
			// 
			// chkImage360
			// 
			this.chkImage360.BackColor = System.Drawing.Color.Transparent;
			resources.ApplyResources(this.chkImage360, "chkImage360");
			this.chkImage360.Name = "chkImage360";
			this.chkImage360.UseVisualStyleBackColor = false;
			this.chkImage360.CheckedChanged += new System.EventHandler(this.Image360CheckedChanged);
			// 
			// RealisticSlidersControl
			// 
			this.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(190)), ((System.Byte)(190)), ((System.Byte)(190)));
			this.Controls.Add(this.pnlMain);
			this.Name = "RealisticSlidersControl";
			resources.ApplyResources(this, "$this");
			this.pnlMain.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		protected override void OnResize(System.EventArgs e)
		{
			base.OnResize (e);
			// The inner panel always covers the whole control.
			pnlMain.Size = this.Size;
		}
		
		/// <summary>
		/// Copies every control into the held settings object, overwriting all Realistic fields and
		/// AdjustIs360 together.
		/// </summary>
		protected override void SetSettingsValue()
		{
			// The slider values are stored as floats without rounding, unlike the radius cast in
			// the Intensive panel.
			settings.RealisticColorSaturation = sldColorSaturation.CurrentValue;
			settings.RealisticHighlights = sldHighlights.CurrentValue;
			settings.RealisticShadows = sldShadows.CurrentValue;
			settings.RealisticSharpness = sldSharpness.CurrentValue;
			settings.RealisticStrength = sldStrength.CurrentValue;
			settings.RealisticMidtone = sldMidtone.CurrentValue;
			settings.AdjustIs360 = chkImage360.Checked;
		}
		
		/// <summary>
		/// The settings are written first, so listeners reached by NotifySettingsChanged read the
		/// new values.
		/// </summary>
		private void Image360CheckedChanged(object sender, System.EventArgs e)
		{
			SetSettingsValue();
			NotifySettingsChanged();
		}

        /// <summary>
        /// CurrentSettings must not be null. The checkbox goes last for the same reason as in
        /// SetSliderValuesFromSettings.
        /// </summary>
        public override void SetSliderValues()
        {
			// Example: with AdjustIs360 true and the box unchecked, the last line checks it, and
			// the handler writes back the six values just received, plus true.
			sldColorSaturation.CurrentValue = CurrentSettings.RealisticColorSaturation;
			sldHighlights.CurrentValue = CurrentSettings.RealisticHighlights;
			sldShadows.CurrentValue = CurrentSettings.RealisticShadows;
			sldSharpness.CurrentValue = CurrentSettings.RealisticSharpness;
			sldStrength.CurrentValue = CurrentSettings.RealisticStrength;
			sldMidtone.CurrentValue = CurrentSettings.RealisticMidtone;
            chkImage360.Checked = CurrentSettings.AdjustIs360;
        }
    }
}
