// Stands in for the Windows touch-gesture support (WM_GESTURE messages read through user32), a
// Windows host feature. No gesture messages arrive here, so HandleEvent consumes nothing, every
// message goes on to the control's own window procedure, and TouchPan and TouchZoom never fire.
using System.Windows.Forms;

namespace Quarevel.Controls.Win32
{
	public delegate void TouchPanEventHandler(object sender, TouchPanEventArgs args);

	public delegate void TouchZoomEventHandler(object sender, TouchZoomEventArgs args);

	/// <summary>
	/// Turns a control's gesture messages into TouchPan and TouchZoom events.
	/// </summary>
	public class TouchSupport
	{
		/// <summary>
		/// The control's base window procedure, for the messages the helper does not consume.
		/// </summary>
		public delegate void WndProcDlg(ref Message m);

		public event TouchPanEventHandler TouchPan;
		public event TouchZoomEventHandler TouchZoom;

		/// <summary>
		/// Whether a pan keeps moving for a while after the finger lifts.
		/// </summary>
		public bool AllowPanInertia { get; set; }

		/// <summary>
		/// Whether a pan is locked to the axis it starts along.
		/// </summary>
		public bool ConstrainPanDirection { get; set; }

		public TouchSupport(Control control, WndProcDlg baseWndProc)
		{
			AllowPanInertia = true;
			ConstrainPanDirection = true;
		}

		/// <summary>
		/// Returns true when the message was a gesture and has been handled. Without gesture
		/// messages it always returns false.
		/// </summary>
		public bool HandleEvent(ref Message m)
		{
			return false;
		}
	}
}
