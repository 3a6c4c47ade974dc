/*
 * Builds the program's dialogs from the library's controls. Group adds a titled RoundedPanel to a
 * dialog, Place sets a control's text, position and a fixed height by kind, and Button makes a
 * push button with its click handler.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GarroLio;
using Quarevel.Controls;

namespace QuarevelPro
{
	/// <summary>Places the library's controls on the program's dialogs.</summary>
	static class DialogLayout
	{
		/// <summary>A titled settings group on the dialog.</summary>
		public static RoundedPanel Group(Control dialog, string title, int left, int top, int width, int height)
		{
			RoundedPanel group = new RoundedPanel();
			group.ControlType = ECustomControlType._GroupBoxSettings;
			group.Bounds = new Rectangle(left, top, width, height);
			// The title label is inset 8 pixels on each side, so a 250-wide group gets a 234-wide
			// label.
			Place(group, new Label(), title, 8, 4, width - 16);
			dialog.Controls.Add(group);
			return group;
		}

		public static void Place(Control parent, Control control, string text, int left, int top, int width)
		{
			if (text != null) control.Text = text;
			control.Location = new Point(left, top);
			// Heights follow the control's kind: up-down fields 22, buttons 26, labels 18 and
			// anything else 22.
			if (control is UpDownControl) ((UpDownControl)control).Size = new Size(width, 22);
			else if (control is KButton) control.Size = new Size(width, 26);
			else control.Size = new Size(width, control is Label ? 18 : 22);
			if (control is Label) control.BackColor = Color.Transparent;
			parent.Controls.Add(control);
		}

		public static KButton Button(string text, EventHandler click)
		{
			KButton button = new KButton(ECustomControlType.ePushButton);
			button.Text = text;
			button.Click += click;
			return button;
		}
	}
}
