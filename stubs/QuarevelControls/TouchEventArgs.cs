// Stands in for the event data of the Windows touch-gesture support (a Windows host feature):
// the pan and zoom arguments TouchSupport would raise. Nothing raises them here; callers only
// build and read them.
using System;
using System.Drawing;

namespace Quarevel.Controls.Win32
{
	/// <summary>
	/// One step of a pan gesture, in client coordinates of the control.
	/// </summary>
	public class TouchPanEventArgs : EventArgs
	{
		/// <summary>
		/// Where the gesture started. Arguments built from a position alone start there.
		/// </summary>
		public Point StartPosition { get; private set; }

		/// <summary>
		/// Where the fingers are now.
		/// </summary>
		public Point NewPosition { get; private set; }

		/// <summary>
		/// Movement since the previous step of the gesture.
		/// </summary>
		public Point Offset { get; private set; }

		public bool TwoFinger { get; private set; }

		/// <summary>
		/// True on the last step, when the fingers lift.
		/// </summary>
		public bool GestureFinished { get; private set; }

		public TouchPanEventArgs(Point newPosition, Point offset, bool twoFinger, bool gestureFinished)
		{
			StartPosition = newPosition;
			NewPosition = newPosition;
			Offset = offset;
			TwoFinger = twoFinger;
			GestureFinished = gestureFinished;
		}
	}

	/// <summary>
	/// One step of a pinch gesture.
	/// </summary>
	public class TouchZoomEventArgs : EventArgs
	{
		/// <summary>
		/// Zoom change since the previous step: above 1 spreads, below 1 pinches.
		/// </summary>
		public double Factor { get; private set; }

		public TouchZoomEventArgs(double factor)
		{
			Factor = factor;
		}
	}
}
