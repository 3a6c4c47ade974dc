using System;
using System.Windows.Forms;

namespace Quarevel.Controls.Utils
{
	/// <summary>
	/// Control calls that may come from any thread.
	/// </summary>
	public static class ThreadSafeAccess
	{
		/// <summary>
		/// Refreshes the control on its own UI thread. From another thread the refresh is queued
		/// and the call returns at once. A disposed control, or one whose window is not created
		/// yet while called from another thread, is left alone.
		/// </summary>
		public static void InvokeRefresh(Control control)
		{
			if (control == null || control.IsDisposed)
				return;

			if (control.InvokeRequired)
				control.BeginInvoke(new MethodInvoker(control.Refresh));
			else
				control.Refresh();
		}
	}
}
