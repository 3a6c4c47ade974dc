/*
 * Custom title bar for a KForm: close, minimize and maximize buttons on the right, a caption
 * label, and a transparent glass panel added last so it lies beneath them. OnHandleCreated builds
 * the buttons first to find sysStart, then the label sized from it, then the hooks, which need the
 * glass panel created with the label. Mouse events over the label and glass panel are forwarded to
 * the bar's own handlers. Parent focus changes toggle Enabled, which makes RoundedPanel paint its
 * disabled artwork.
 */
using Quarevel.Controls;
using GarroLio;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Quarevel.Controls
{
	public class TitleBar : RoundedPanel
	{
		private KForm parent;
		private KButton btnClose;
		private KButton btnMin;
		private KButton btnMax;
		private Label lblText;
		private Panel glassPanel;

		private int sysStart;
		
		readonly private Size SysButtonSize = new Size(9, 9);

		public TitleBar(KForm parent)
		{
			ControlType = ECustomControlType._TitleBar;
			this.parent = parent;
			this.parent.GotFocus += new EventHandler(WindowGotFocus);
			this.parent.LostFocus += new EventHandler(WindowLostFocus);
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			BuildButtons();
			BuildLabel();
			SetHooks();
		}

		private void BuildButtons()
		{
			// Buttons step left by 13 pixels. With Width 300 and Height 24, close sits at x 287,
			// minimize at 274 and maximize at 261, all at y (24-9)/2 = 7, and sysStart is 261.
			Size buttonSpacingSize = new Size(SysButtonSize.Width + 4, 0);

			int start, currentStart;
			start = buttonSpacingSize.Width;
			currentStart = this.Width - start;

			btnClose = new KButton(ECustomControlType._TitleBarClose);
			btnClose.Location = new Point(currentStart, (this.Height - SysButtonSize.Height) / 2);
			btnClose.BackColor = Color.Transparent;
			btnClose.Anchor = AnchorStyles.Right;
			Controls.Add(btnClose);

			btnMin = new KButton(ECustomControlType._TitleBarMinimize);
			currentStart -= buttonSpacingSize.Width;
			btnMin.Location = new Point(currentStart, (this.Height - SysButtonSize.Height) / 2);
			btnMin.BackColor = Color.Transparent;
			Controls.Add(btnMin);
			// A hidden button still keeps its slot, so sysStart does not change.
			btnMin.Visible = this.parent.MinimizeBox;
			btnMin.Anchor = AnchorStyles.Right;

			btnMax = new KButton(ECustomControlType._TitleBarMaximize);
			currentStart -= buttonSpacingSize.Width;
			btnMax.Location = new Point(currentStart, (this.Height - SysButtonSize.Height) / 2);
			btnMax.BackColor = Color.Transparent;
			btnMax.Anchor = AnchorStyles.Right;
			Controls.Add(btnMax);
			btnMax.Visible = this.parent.MaximizeBox;

			sysStart = currentStart;
		}

		private void SetHooks()
		{
			btnClose.Click += new EventHandler(ButtonCloseClick);
			btnMin.Click += new EventHandler(ButtonMinClick);
			btnMax.Click += new EventHandler(ButtonMaxClick);

			glassPanel.MouseDown += new MouseEventHandler(ControlMouseDown);
			glassPanel.MouseMove += new MouseEventHandler(ControlMouseMove);
			glassPanel.MouseUp += new MouseEventHandler(ControlMouseUp);
		}

		private void UnSetHooks()
		{
			// Guards the case where the handle was never created, so the buttons and glass panel
			// were never built.
			if (btnClose == null || glassPanel == null)
				return;

			btnClose.Click -= new EventHandler(ButtonCloseClick);
			btnMin.Click -= new EventHandler(ButtonMinClick);
			btnMax.Click -= new EventHandler(ButtonMaxClick);

			glassPanel.MouseDown -= new MouseEventHandler(ControlMouseDown);
			glassPanel.MouseMove -= new MouseEventHandler(ControlMouseMove);
			glassPanel.MouseUp -= new MouseEventHandler(ControlMouseUp);
		}

		private void BuildLabel()
		{
			lblText = new Label();
			lblText.Text = parent.Text;
			lblText.BackColor = Color.Transparent;
			lblText.Font = new Font("Tahoma", 11, FontStyle.Bold, GraphicsUnit.Pixel);
			lblText.Size = new Size(sysStart, lblText.PreferredHeight);
			lblText.Location = new Point(10, (Height - (int)lblText.Font.Size - 1) / 2);
			// The colour is fixed from parent.Focused at build time, and the focus handlers do not
			// update it.
			lblText.ForeColor = parent.Focused ? Color.FromArgb(240, 240, 240) : Color.FromArgb(170, 170, 170);
			Controls.Add(lblText);

			lblText.MouseDown += new MouseEventHandler(ControlMouseDown);
			lblText.MouseMove += new MouseEventHandler(ControlMouseMove);
			lblText.MouseUp += new MouseEventHandler(ControlMouseUp);

			glassPanel = new Panel();
			glassPanel.BackColor = Color.Transparent;
			glassPanel.Size = this.Size;
			glassPanel.Location = new Point(0, 0);
			Controls.Add(glassPanel);
		}

		private void OldNewBuildButtons()
		{
			Panel p = new Panel();
			btnClose = new KButton(ECustomControlType._TitleBarClose);
			p.Controls.Add(btnClose);
			p.Dock = DockStyle.Right;
			Controls.Add(p);

			p = new Panel();
			btnMin = new KButton(ECustomControlType._TitleBarMinimize);
			btnMin.Visible = this.parent.MinimizeBox;
			p.Controls.Add(btnMin);
			p.Dock = DockStyle.Right;
			Controls.Add(p);

			p = new Panel();
			btnMax = new KButton(ECustomControlType._TitleBarMaximize);
			btnMax.Visible = this.parent.MaximizeBox;
			p.Controls.Add(btnMax);
			Controls.Add(p);

			lblText = new Label();
			lblText.Text = parent.Text;
			lblText.Dock = DockStyle.Fill;
			lblText.ForeColor = parent.Focused ? Color.FromArgb(240, 240, 240) : Color.FromArgb(170, 170, 170);
			Controls.Add(lblText);
		}

		private void WindowGotFocus(object sender, EventArgs e)
		{
			// Enabling switches RoundedPanel back to its enabled artwork.
			this.Enabled = true;
		}

		private void WindowLostFocus(object sender, EventArgs e)
		{
			// Disables only when focus left the whole form, not when it moved to one of the form's
			// children.
			if (!this.parent.ContainsFocus)
				this.Enabled = false;
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			UnSetHooks();
		}

		private void ControlMouseDown(object sender, MouseEventArgs e)
		{
			// Subscribers to the bar's mouse events also get events from the label and glass
			// panel. The coordinates are relative to the child, which matches the bar only for the
			// glass panel at 0,0.
			OnMouseDown(e);
		}

		private void ControlMouseMove(object sender, MouseEventArgs e)
		{
			OnMouseMove(e);
		}

		private void ControlMouseUp(object sender, MouseEventArgs e)
		{
			OnMouseUp(e);
		}

		private void ButtonCloseClick(object sender, EventArgs e)
		{
			parent.Close();
		}

		private void ButtonMaxClick(object sender, EventArgs e)
		{
			// Toggles between maximized and normal; the minimize handler below does the same with
			// minimized.
			parent.WindowState = (parent.WindowState == FormWindowState.Maximized) ? FormWindowState.Normal : FormWindowState.Maximized;
		}

		private void ButtonMinClick(object sender, EventArgs e)
		{
			parent.WindowState = (parent.WindowState == FormWindowState.Minimized) ? FormWindowState.Normal : FormWindowState.Minimized;
		}
	}
}
