/*
 * Shows three sliders for intensive blending (strength, color saturation and radius) and keeps
 * them in step with a BlendingSettings object. The constructor fills that object and pushes it to
 * the sliders. On load, the slider defaults come from a fresh default settings object and the
 * value-change events are wired. SetSliderValues copies settings to the sliders, and
 * SetSettingsValue copies the sliders back, truncating the radius to an integer.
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
	public class IntensiveSlidersControl : ProcessingSettingsControl
	{
		private System.Windows.Forms.Panel pnlMain;
		private KSlider sldColorSaturation;
		private KSlider sldRadius;
		private KSlider sldStrength;
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Held by reference: CurrentSettings returns this same object, and Reset and
		/// SetSettingsValue change it in place, so anyone holding it sees those changes.
		/// </summary>
		private BlendingSettings settings;
		/// <summary>
		/// Set after the first assignment, so later SetToolTips calls return at once.
		/// </summary>
		private bool tpSet;

		/// <summary>
		/// Hidden from designer serialization; setting it replaces the held object and refreshes
		/// all three sliders.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BlendingSettings CurrentSettings
		{
			get{ return settings; }
			set{	
				settings = value; 
				SetSliderValues(); 
			}
		}

		public float Strength
		{
			get{ return sldStrength.CurrentValue; }
			set{ sldStrength.CurrentValue = value; }
		}
		public float ColorSaturation{
			get{ return sldColorSaturation.CurrentValue; }
			set{ sldColorSaturation.CurrentValue = value; }
		}
		/// <summary>
		/// The slider holds a float, and the cast truncates it, so 37.8 reads as 37.
		/// </summary>
		public int Radius{
			get{ return (int)sldRadius.CurrentValue; }
			set{ sldRadius.CurrentValue = value; }
		}

        public IntensiveSlidersControl()
            : this(false)
        {
        }
        /// <summary>
        /// The sliders show the sticky or default values before the label function is attached,
        /// which goes only to saturation and strength.
        /// </summary>
        public IntensiveSlidersControl(bool hasStickySettings)
        {
            InitializeComponent();

            settings = new BlendingSettings(EBlendingType.Intensive);
            if (hasStickySettings)
            {
                settings.SetSticky();
            }
            else
            {
                settings.SetDefault();
            }
            
            SetSliderValues();

            KSlider.SliderLabelFunction floatLabelFunction
                = new KSlider.SliderLabelFunction(GetFloatValue);

            sldColorSaturation.LabelFunction = floatLabelFunction;
            sldStrength.LabelFunction = floatLabelFunction;
        }
        public override void SetToolTips()
        {
            if (tpSet)
            {
                return;
            }

            ToolTip tp = ToolTipInstance;
            tp.SetToolTip(sldRadius, LocalText.TooltipIntensiveRadius);
            tp.SetToolTip(sldStrength, LocalText.TooltipBlendingStrength);
            tp.SetToolTip(sldColorSaturation, LocalText.TextToolTipAdjustSaturation);      
            tpSet = true;
        }

		/// <summary>
		/// The parameter hides the field of the same name, so this reads only the given object and
		/// leaves the held settings untouched.
		/// </summary>
		public void SetSliderValuesFromSettings(BlendingSettings settings)
		{
			Strength = settings.IntensiveStrength;
			ColorSaturation = settings.IntensiveColorSaturation;
			Radius = settings.IntensiveRadius;
		}

        /// <summary>
        /// Uses a separate default-type object, so the slider defaults stay the same whether the
        /// held settings started sticky or not.
        /// </summary>
        protected override void SetSliderDefaultValues()
        {
			BlendingSettings defaultSettings = new BlendingSettings(
					EBlendingType.Intensive,
					BlendingSettings.ESettingsType.Default);

			sldStrength.DefaultValue = defaultSettings.IntensiveStrength;
			sldColorSaturation.DefaultValue = defaultSettings.IntensiveColorSaturation;
			sldRadius.DefaultValue = defaultSettings.IntensiveRadius;
        }

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            
            SetSliderDefaultValues();
            sldStrength.SliderValueChanged += new KSlider.SliderValueHandler(SlidersValueChanged);
            sldColorSaturation.SliderValueChanged += new KSlider.SliderValueHandler(SlidersValueChanged);
            sldRadius.SliderValueChanged += new KSlider.SliderValueHandler(SlidersValueChanged);

            KSlider.RegisterFocusChanges(this);
            SetToolTips();
        }

		public void Reset()
		{
			// Changes the held object itself, so whoever holds CurrentSettings sees the reset
			// values as well.
			settings.SetDefault();
			SetSliderValuesFromSettings( settings );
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
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IntensiveSlidersControl));
			this.pnlMain = new System.Windows.Forms.Panel();
			this.sldRadius = new Quarevel.Controls.KSlider();
			this.sldColorSaturation = new Quarevel.Controls.KSlider();
			this.sldStrength = new Quarevel.Controls.KSlider();
			this.pnlMain.SuspendLayout();
			this.SuspendLayout();
			// 
			// pnlMain
			// 
			this.pnlMain.BackColor = System.Drawing.Color.Transparent;
			this.pnlMain.Controls.Add(this.sldRadius);
			this.pnlMain.Controls.Add(this.sldColorSaturation);
			this.pnlMain.Controls.Add(this.sldStrength);
			resources.ApplyResources(this.pnlMain, "pnlMain");
			this.pnlMain.Name = "pnlMain";
			// 
			// sldRadius
			// 
			this.sldRadius.BackColor = System.Drawing.Color.Transparent;
			this.sldRadius.BigValue = 10F;
			this.sldRadius.CurrentValue = 0.4F;
			this.sldRadius.DisableForSmoothing = true;
			resources.ApplyResources(this.sldRadius, "sldRadius");
			this.sldRadius.MaxValue = 210F;
			this.sldRadius.MinValue = 10F;
			this.sldRadius.Name = "sldRadius";
			this.sldRadius.ShowScale = false;
			this.sldRadius.ShowText = true;
			this.sldRadius.SmallValue = 1F;
			this.sldRadius.TextHeight = 15;
			// 
			// sldColorSaturation
			// 
			this.sldColorSaturation.BackColor = System.Drawing.Color.Transparent;
			this.sldColorSaturation.BigValue = 3F;
			this.sldColorSaturation.CurrentValue = 0F;
			this.sldColorSaturation.DisableForSmoothing = true;
			resources.ApplyResources(this.sldColorSaturation, "sldColorSaturation");
			this.sldColorSaturation.MaxValue = 10F;
			this.sldColorSaturation.MinValue = -10F;
			this.sldColorSaturation.Name = "sldColorSaturation";
			this.sldColorSaturation.ShowScale = false;
			this.sldColorSaturation.ShowText = true;
			this.sldColorSaturation.SmallValue = 0.1F;
			this.sldColorSaturation.TextHeight = 15;
			// 
			// sldStrength
			// 
			this.sldStrength.BackColor = System.Drawing.Color.Transparent;
			this.sldStrength.BigValue = 3F;
			this.sldStrength.CurrentValue = 0F;
			this.sldStrength.DisableForSmoothing = true;
			resources.ApplyResources(this.sldStrength, "sldStrength");
			this.sldStrength.MaxValue = 10F;
			this.sldStrength.MinValue = -10F;
			this.sldStrength.Name = "sldStrength";
			this.sldStrength.ShowScale = false;
			this.sldStrength.ShowText = true;
			this.sldStrength.SmallValue = 0.1F;
			this.sldStrength.TextHeight = 15;
			// 
			// IntensiveSlidersControl
			// 
			this.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(190)), ((System.Byte)(190)), ((System.Byte)(190)));
			this.Controls.Add(this.pnlMain);
			this.Name = "IntensiveSlidersControl";
			resources.ApplyResources(this, "$this");
			this.pnlMain.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		protected override void OnResize(System.EventArgs e)
		{
			base.OnResize (e);
			pnlMain.Size = this.Size;
		}
		
		protected override void SetSettingsValue()
		{
			settings.IntensiveColorSaturation = sldColorSaturation.CurrentValue;
			// Same truncation as Radius: a slider at 37.8 is stored as 37.
			settings.IntensiveRadius = (int)sldRadius.CurrentValue;
			settings.IntensiveStrength = sldStrength.CurrentValue;
		}


        public override void SetSliderValues()
        {
			sldColorSaturation.CurrentValue = CurrentSettings.IntensiveColorSaturation;
			sldRadius.CurrentValue = CurrentSettings.IntensiveRadius;
			sldStrength.CurrentValue = CurrentSettings.IntensiveStrength;
        }
    }
}
