using System;
using System.Globalization;
using System.Windows.Forms;

namespace Quarevel.Controls
{
	/// <summary>
	/// The box a KSlider shows for typing its value. Text is typed as the slider's label shows it
	/// (a trailing % is allowed); Enter or leaving the box converts it back through the owner's
	/// UnLabelFunction, when set, and applies it with SetValue. Escape closes the box unchanged.
	/// Text that is not a number, or that maps to none, is dropped.
	/// </summary>
	public class KTextSliderControl : TextBox
	{
		private readonly KSlider owner;
		private bool closing;

		public KTextSliderControl(KSlider owner)
		{
			this.owner = owner;
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if (keyData == Keys.Enter)
			{
				Close(true);
				owner.Focus();
				return true;
			}
			if (keyData == Keys.Escape)
			{
				Close(false);
				owner.Focus();
				return true;
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}

		protected override void OnLostFocus(EventArgs e)
		{
			Close(true);
			base.OnLostFocus(e);
		}

		/// <summary>
		/// Hides the box, applying the typed value first when apply is true. Runs once per edit,
		/// although hiding the box moves focus and calls it again.
		/// </summary>
		private void Close(bool apply)
		{
			if (closing || !Visible)
				return;
			closing = true;
			try
			{
				float typed;
				string text = Text.Trim().TrimEnd('%').Trim();
				if (apply && float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out typed))
				{
					float value = owner.UnLabelFunction != null ? owner.UnLabelFunction(typed) : typed;
					// The slider ignores values outside its range, so they are brought to the
					// nearest end.
					value = Math.Max(owner.MinValue, Math.Min(owner.MaxValue, value));
					if (!float.IsNaN(value))
						owner.SetValue(value);
				}
				Visible = false;
			}
			finally
			{
				closing = false;
			}
		}
	}
}
