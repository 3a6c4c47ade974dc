// Stands in for the user32 window lookup (WindowFromPoint at the cursor position) that the
// Windows build of the controls uses. It answers from the WinForms controls of the open forms
// instead, which is all the callers compare against.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Quarevel.Controls.Win32
{
	public static class NativeMethods
	{
		/// <summary>
		/// Handle of the innermost visible control under the mouse pointer, or IntPtr.Zero when the
		/// pointer is over none of this application's forms.
		/// </summary>
		public static IntPtr GetWindowUnderCursor()
		{
			Point screenPoint = Control.MousePosition;
			foreach (Form form in Application.OpenForms)
			{
				if (!form.Visible || !form.Bounds.Contains(screenPoint))
					continue;

				Control found = form;
				Control child = found.GetChildAtPoint(found.PointToClient(screenPoint), GetChildAtPointSkip.Invisible);
				while (child != null)
				{
					found = child;
					child = found.GetChildAtPoint(found.PointToClient(screenPoint), GetChildAtPointSkip.Invisible);
				}
				return found.IsHandleCreated ? found.Handle : IntPtr.Zero;
			}
			return IntPtr.Zero;
		}
	}
}
