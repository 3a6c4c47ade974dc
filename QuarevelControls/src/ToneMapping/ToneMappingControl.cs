using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GarroLio;
using AldeFen.Processing.Settings;


namespace Quarevel.Controls.ToneMapping
{
	/// <summary>
	/// Base class for Quarevel ToneMapping processing controls
	/// </summary>
	public class ToneMappingControl : ProcessingSettingsControl
	{
		#region Constants

		/// <summary>
		/// Multiplier for the clipping value.
		/// </summary>
		const float 
			ClipMultiplier = 0.00005f;

		/// <summary>
		/// GammaMultiplier is ln 2 / GammaMax, so the gamma slider spans 2 down to 0.5, with 1 at
		/// the midpoint.
		/// </summary>
		const int 
			/// <summary>
			/// Gamm max value for the slider control
			/// </summary>
			GammaMax = 50;

		/// <summary>
		/// Multiplier for the gamma slider value.
		/// </summary>
		static readonly float 
			GammaMultiplier =(float) Math.Log(2)/ (float)GammaMax;

		#endregion

		#region Instance members

		protected RoundedPanel panelHistogram;
		private HistogramControl histogramControlDE;
		protected ToneMappingSettings settings;

		private Point[]
			locationsNormal,
			locationsShrinked;

		private bool ctrlLoaded = false;


		public override void SetToolTips()
		{			
		}


		#endregion


		#region Protected members

		/// <summary>
		/// Clipping percentage scale value.
		/// </summary>
		protected virtual float ClipPowerOf2
		{
			//This member should be overriden in each derived class
			get
			{
				return 1.58f;
			}
		}

		/// <summary>
		/// Gets floating point value of a percentage coming from a slider in a single 
		/// precision format.
		/// </summary>
		protected float GetFloatClippedValue(float sliderValue)
		{
			// Maps slider 0..100 to 0..10 percent along a power curve. With exponent 1.58, slider
			// 50 gives 10 * 0.5^1.58 = 3.345. Exposure fusion uses exponent 1, so 50 gives 5.000.
			float pow = this.ClipPowerOf2;
			
			return 10 * (float) Math.Pow(sliderValue/100.0, this.Method == EToneMappingMethod.EMExposureFusion ? 1 : pow);
		}

		/// <summary>
		/// Converts slider value into clipping percentage string.
		/// </summary>
		protected string GetClippedValue(float sliderValue)
		{

			// Equalize histogram shows the slider value divided by 10, with one decimal and no
			// percent sign.
			if (Method == EToneMappingMethod.EMEqualizeHistogram)
			{
				return string.Format("{0:f1}", sliderValue/10);
			}
			return string.Format( "{0:f3}%", GetFloatClippedValue(sliderValue));
		}


		/// <summary>
		/// Gets the slider value given a clip value.
		/// </summary>
		protected float GetSliderValueForClip(float clippedValue)
		{
			// This is the inverse of GetFloatClippedValue, so 3.345 gives back about 50.
			float pow = 1/this.ClipPowerOf2;
			
			return 100 *  (float) Math.Pow(clippedValue/10,this.Method == EToneMappingMethod.EMExposureFusion ? 1 : pow);
		}


		/// <summary>
		/// Gets the gamma value 
		/// </summary>
		/// <param name="sliderValue"></param>
		/// <returns></returns>
		protected static string GetGammaValue(float sliderValue)
		{
			// Computes 2^((GammaMax - slider)/GammaMax). Slider 0 gives 2.00, 50 gives 1.00, and
			// 100 gives 0.50.
			return string.Format("{0:f2}",Math.Exp((GammaMax - sliderValue) * GammaMultiplier));
		}


		protected static float GetSliderValueForGamma(float gammaValue)
		{
			// gammaValue must be positive. Math.Log returns NaN for negatives and negative
			// infinity for zero.
			return GammaMax - (float)Math.Log(gammaValue)/GammaMultiplier;
		}

		#endregion

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ToneMappingControl));
			this.panelHistogram = new RoundedPanel();
			this.histogramControlDE = new HistogramControl();
			this.panelHistogram.SuspendLayout();
			this.SuspendLayout();
			// 
			// panelHistogram
			// 
			this.panelHistogram.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(190)), ((System.Byte)(190)), ((System.Byte)(190)));
			this.panelHistogram.Controls.Add(this.histogramControlDE);
			this.panelHistogram.ControlType = GarroLio.ECustomControlType.Normal;
			resources.ApplyResources(this.panelHistogram, "panelHistogram");
			this.panelHistogram.Name = "panelHistogram";
			// 
			// histogramDE
			// 
			this.histogramControlDE.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(230)), ((System.Byte)(230)), ((System.Byte)(230)));
			this.histogramControlDE.Border = Quarevel.Controls.EHistogramBorder.NoBorder;
			this.histogramControlDE.BorderColor = System.Drawing.Color.Yellow;
			this.histogramControlDE.ImageSize = new System.Drawing.Size(0, 0);
			this.histogramControlDE.ImageValues = null;
			resources.ApplyResources(this.histogramControlDE, "histogramControlDE");
			this.histogramControlDE.Name = "histogramControlDE";
			this.histogramControlDE.Values = null;
			this.histogramControlDE.ValuesLimit = 256;
			// 
			// ToneMappingControl
			// 
			this.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(190)), ((System.Byte)(190)), ((System.Byte)(190)));
			this.Controls.Add(this.panelHistogram);
			this.Name = "ToneMappingControl";
			resources.ApplyResources(this, "$this");
			this.panelHistogram.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion


		#region Public properties

		/// <summary>
		/// Current settings
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ToneMappingSettings CurrentSettings
		{
			get
			{
				return this.settings;
			}
			set
			{
				this.settings = value;
				this.SetSliderValues();
			}
		}

		/// <summary>
		/// Histogram
		/// </summary>
		public virtual HistogramControl Histogram
		{
			get
			{
				return null;
			}
			set
			{
			}
		}

		/// <summary>
		/// Histogram panel
		/// </summary>
		public virtual Panel HistogramPanel
		{
			get
			{
				return this.panelHistogram;
			}
			set
			{
				this.panelHistogram = (RoundedPanel) value;
			}
		}


		/// <summary>
		/// Determines whether histogram should be drawn.
		/// </summary>
		public virtual bool ShowHistogram
		{
			get
			{
				return false;
			}
			set
			{
				this.panelHistogram.Visible = false;
				this.SetCtrlSize();
			}
		}
		#endregion


		/// <summary>
		/// Gets a value indicating whether the control is in design mode. 
		/// </summary>
		protected bool InDesignMode
		{
			get
			{
				// DesignMode is false inside constructors and for nested controls, so the license
				// usage mode is checked as well.
				if (this.DesignMode)
					return true;
				
				return LicenseManager.UsageMode == LicenseUsageMode.Designtime;
			}
		}

		#region Protected methods

		protected override void SetSettingsValue()
		{
			
		}
		#endregion

		#region Public methods and properties

		/// <summary>
		/// Tone mapping method
		/// </summary>
		public virtual EToneMappingMethod Method
		{
			get
			{
				return EToneMappingMethod.EMNone;
			}
		}

		#endregion

		#region Constructors and destructors

		public ToneMappingControl():base()
		{
			
		}
		#endregion

		protected override void SetSliderDefaultValues()
		{
			
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			if (InDesignMode)
				return;
			
			SetSliderDefaultValues();

			// Positions are captured only on the first load, so a later load cannot record
			// already-shrunk positions as normal.
			if (locationsNormal == null)
			{
				// Both arrays follow the order of Controls at first load. SetCtrlSize relies on
				// that order and count staying the same.
				locationsNormal = new Point[this.Controls.Count];
				locationsShrinked = new Point[this.Controls.Count];

				for (int i=0; i<this.Controls.Count; i++)
				{
					Control c = Controls[i];
					Point pt = c.Location;
					locationsNormal[i] = pt;
					// Controls lying below the histogram panel move up by its height when it is
					// hidden.
					if (c.Location.Y > this.panelHistogram.Location.Y)
					{
						pt.Y = c.Location.Y - this.panelHistogram.Height;
					}
					locationsShrinked[i] = pt;
				}

				// This is set before SetCtrlSize, which does nothing until it is true.
				ctrlLoaded = true;
					
				SetCtrlSize();
			}
		}

		private void SetCtrlSize()
		{
			if (ctrlLoaded)
			{
				int maxHeight = 0;
				for (int i=0; i<this.Controls.Count; i++)
				{
					Control c = Controls[i];

					c.Location = this.ShowHistogram ? locationsNormal[i] : locationsShrinked[i];

					// Height becomes the bottom edge of the lowest visible control. Hidden
					// controls are moved but not counted, and with none visible the height is 0.
					if (c.Visible && c.Location.Y + c.Height > maxHeight)
						maxHeight = c.Location.Y + c.Height;
				}

				this.Height = maxHeight;
			}
		}

		public void RefreshSelf()
		{
			SetSettingsValue();
			NotifySettingsChanged();
		}
	}
}
