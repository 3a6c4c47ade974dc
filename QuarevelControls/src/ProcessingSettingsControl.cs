using System;
using System.Windows.Forms;

using GarroLio;

namespace Quarevel.Controls
{
	/// <summary>
	/// Base of the processing settings panels (tone mapping and blending). A subclass copies its
	/// settings object onto its sliders in SetSliderValues and back in SetSettingsValue; every
	/// slider change made by the user is written back and announced through SettingsChanged.
	/// </summary>
	public class ProcessingSettingsControl : UserControl
	{
		private ToolTip toolTip;

		/// <summary>
		/// Raised after the panel has written a user change into its settings object.
		/// </summary>
		public event QuarevelEvents.SettingsChangedHandler SettingsChanged;

		public ProcessingSettingsControl()
		{
		}

		/// <summary>
		/// The panel's tooltip component, created on first use and disposed with the panel.
		/// </summary>
		protected ToolTip ToolTipInstance
		{
			get
			{
				if (toolTip == null)
					toolTip = new ToolTip();
				return toolTip;
			}
		}

		/// <summary>
		/// Registers the panel's tooltips.
		/// </summary>
		public virtual void SetToolTips()
		{
		}

		/// <summary>
		/// Sets each slider's DefaultValue, the value a double-click resets it to.
		/// </summary>
		protected virtual void SetSliderDefaultValues()
		{
		}

		/// <summary>
		/// Copies the sliders and check boxes into the settings object.
		/// </summary>
		protected virtual void SetSettingsValue()
		{
		}

		/// <summary>
		/// Copies the settings object onto the sliders and check boxes.
		/// </summary>
		public virtual void SetSliderValues()
		{
		}

		/// <summary>
		/// Tells the listeners that the user changed the settings.
		/// </summary>
		protected void NotifySettingsChanged()
		{
			if (SettingsChanged != null)
				SettingsChanged(true);
		}

		/// <summary>
		/// SliderValueChanged handler shared by the panels' sliders: writes the sliders into the
		/// settings, then notifies.
		/// </summary>
		protected void SlidersValueChanged(object sender, SliderArgs args)
		{
			SetSettingsValue();
			NotifySettingsChanged();
		}

		/// <summary>
		/// Slider label with one decimal, for example 2.5 for 2.48.
		/// </summary>
		protected string GetFloatValue(float sliderValue)
		{
			return string.Format("{0:f1}", sliderValue);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && toolTip != null)
			{
				toolTip.Dispose();
				toolTip = null;
			}
			base.Dispose(disposing);
		}
	}
}
