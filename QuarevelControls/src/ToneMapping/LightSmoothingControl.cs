/*
 * Hosts a light-smoothing setting shown either as five preset push buttons or, when the presets
 * checkbox is cleared, as a slider from -10 to 10. The slider is built in code and laid over the
 * button panel. Toggling the checkbox swaps which of the two is visible and raises
 * LightSmoothingChanged, as does any button push. Both paths go through
 * RaiseLightSmoothingChanged, whose notifyChanges flag lets a property setter mute exactly one
 * notification. Slider value changes bypass that flag and reach subscribers through
 * SliderValueChanged instead.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel.Design.Serialization;

namespace Quarevel.Controls.ToneMapping
{
    /// <summary>
    /// User control for light smoothing
    /// </summary>
    public class LightSmoothingControl : UserControl
    {
        public LightSmoothingControl()
        {
            InitializeComponent();

            // Tab focus starts off; PresetsModeCheckedChanged turns it on only in slider mode.
            this.TabStop = false;

            this.chkPresetsMode.TabStop = false;
            // The checkbox's designer text becomes its checked-state caption, which
            // SetCheckboxText swaps with checkboxUncheckedText.
            this.checkboxCheckedText = this.chkPresetsMode.Text;
            // Order matters: index i maps to LightSmoothing 4 - i, so btnMin is 4 and btnMax is 0.
            this.lightSmoothingButtons = new KButton[] { btnMin, btnLow, btnMid, btnHigh, btnMax };
            foreach (KButton button in this.lightSmoothingButtons)
            {
                button.ButtonPushed += new KButton.ButtonPushedHandler(this.PushedButtonChanged);
                // Each button moves 2 px right and loses 2 px of height.
                button.Location = new Point(button.Left + 2, button.Top);
                button.Size = new Size(button.Width, button.Height - 2);
            }
            this.sldSmoothing = new KSlider();
            this.sldSmoothing.TabIndex = 0;
            this.sldSmoothing.ShowText = true;
            this.sldSmoothing.Text = this.lblSmoothing.Text;
            // The slider takes the button panel's size and sits at the label's vertical offset, so
            // it fills the same area that pnlButtons shows in preset mode.
            this.sldSmoothing.Location = new Point(this.pnlButtons.Left, this.pnlButtons.Top + this.lblSmoothing.Top);
            this.sldSmoothing.Size = this.pnlButtons.Size;
            // Range -10 to 10 with steps of 1 and 0.1, independent of the 0 to 4 preset scale.
            this.sldSmoothing.BigValue = 1f;
            this.sldSmoothing.MaxValue = 10f;
            this.sldSmoothing.MinValue = -10f;
            this.sldSmoothing.SmallValue = 0.1f;
            // Initial visibility follows the checkbox here, since PresetsModeCheckedChanged runs
            // only on a later change.
            this.sldSmoothing.Visible = !this.IsPreset;
            this.pnlMain.Controls.Add(this.sldSmoothing);
            this.SetCheckboxText();
        }

        /// <summary>
        /// Subscriptions go straight to the slider, so these handlers never pass through
        /// notifyChanges.
        /// </summary>
        public event KSlider.SliderValueHandler SliderValueChanged
        {
            add { this.sldSmoothing.SliderValueChanged += value; }
            remove { this.sldSmoothing.SliderValueChanged -= value; }
        }
        /// <summary>
        /// Raised with null EventArgs for button pushes and preset-mode toggles.
        /// </summary>
        public event EventHandler LightSmoothingChanged;
        public bool IsPreset
        {
            get
            {
                return this.chkPresetsMode.Checked;
            }
            set
            {
                // This mutes only the notification that CheckedChanged raises.
                // RaiseLightSmoothingChanged turns notifications back on, so the flag is cleared
                // only when the checked state is about to change.
                if (this.chkPresetsMode.Checked != value)
                    this.notifyChanges = false;
                this.chkPresetsMode.Checked = value;
            }
        }
        public override Color BackColor
        {
            get
            {
                return base.BackColor;
            }
            set
            {
                // Both panels follow the new color while the slider stays transparent over them.
                base.BackColor = value;
                this.pnlMain.BackColor = value;
                this.pnlButtons.BackColor = value;
                this.sldSmoothing.BackColor = Color.Transparent;
            }
        }
        public int LightSmoothing
        {
            get
            {
                // Scans from btnMin upward, so the first selected button wins; for example btnMid
                // at index 2 gives 4 - 2 = 2.
                for (int index = 0; index < this.lightSmoothingButtons.Length; index++)
                {
                    KButton button = this.lightSmoothingButtons[index];
                    if (button.IsSelectePushButton)
                    {
                        return 4 - index;
                    }
                }
                // With no button selected the value reported is 3, the same as btnLow.
                return 3;
            }
            set
            {
                // Values outside 0..4 are ignored without error; for example value 1 selects index
                // 3, btnHigh.
                if ((value >= 0) && (value <= 4))
                {
                    // Cleared so the next RaiseLightSmoothingChanged call stays silent.
                    this.notifyChanges = false;
                    this.lightSmoothingButtons[4 - value].IsSelectePushButton = true;
                }
            }
        }
        public KSlider SmoothingSlider
        {
            get
            {
                return this.sldSmoothing;
            }
        }
        public KButton SelectedPushButton
        {
            get
            {
                // Returns the first selected button in btnMin-to-btnMax order, or null when none
                // is selected.
                foreach (KButton button in this.lightSmoothingButtons)
                {
                    if (button.IsSelectePushButton)
                    {
                        return button;
                    }
                }
                return null;
            }
        }
        public void ChangeWidth(bool expanded)
        {
            int direction = expanded ? 1 : -1;
            // The resize runs only on a real state change, so repeated calls with the same flag do
            // not keep growing the control; widthChange is +12 or -12.
            if (this.expanded != expanded)
            {
                this.expanded = expanded;
                int widthChange = this.expandWidth * direction;
                foreach (Control control in new Control[4] { this, this.pnlMain, this.pnlMain, this.pnlButtons
                 })
                {
                    control.Size = new Size(control.Width + widthChange, control.Height);
                }
                foreach (KButton button in this.lightSmoothingButtons)
                {
                    // Each button gets half the change, 6 px by integer division; btnMin, btnLow
                    // and btnMid also shift by that amount while btnHigh and btnMax keep their
                    // Left.
                    button.Size = new Size(button.Width + (widthChange / 2), button.Height);
                    // The first button's font is captured once and reused, so the +0.25 point bump
                    // always starts from the original size and never accumulates across toggles.
                    if (initLightBtnFont == null) { initLightBtnFont = button.Font; }
                    Font fnt = initLightBtnFont;
                    float size = fnt.Size;
                    if (expanded) { size += .25f; }
                    button.Font = new Font(fnt.FontFamily.ToString(), size, fnt.Style, fnt.Unit, fnt.GdiCharSet);
                    if ((button != this.btnHigh) && (button != this.btnMax))
                    {
                        button.Location = new Point(button.Left + (widthChange / 2), button.Top);
                    }
                }
            }
            // Slider and label are realigned to the panel on every call, even when the state did
            // not change.
            this.sldSmoothing.Location = new Point(this.pnlButtons.Left + 2, this.sldSmoothing.Top);
            this.lblSmoothing.Location = new Point(this.pnlButtons.Left + 8, this.lblSmoothing.Top);
        }
        public void SetToolTips(ToolTip tp)
        {
            tp.SetToolTip(this.sldSmoothing, GarroLio.LocalText.TextHlpTmSmooth);
            tp.SetToolTip(this.chkPresetsMode, GarroLio.LocalText.TextToolTipLightEffectsMode);
            tp.SetToolTip(this.lblSmoothing, GarroLio.LocalText.TextToolTipLightEffectsLabel);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(LightSmoothingControl));
            this.pnlMain = new RoundedPanel();
            this.chkPresetsMode = new KCheckBox();
            this.pnlButtons = new RoundedPanel();
            this.btnMax = new KButton();
            this.btnHigh = new KButton();
            this.btnMid = new KButton();
            this.btnLow = new KButton();
            this.btnMin = new KButton();
            this.lblSmoothing = new System.Windows.Forms.Label();
            this.pnlMain.SuspendLayout();
            this.pnlButtons.SuspendLayout();
            this.SuspendLayout();
            this.pnlMain.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(96)), ((System.Byte)(96)), ((System.Byte)(96)));
            this.pnlMain.Controls.Add(this.chkPresetsMode);
            this.pnlMain.Controls.Add(this.pnlButtons);
            this.pnlMain.ControlType = GarroLio.ECustomControlType.WithoutBorder;
            resources.ApplyResources(this.pnlMain, "pnlMain");
            this.pnlMain.Name = "pnlMain";
            resources.ApplyResources(this.chkPresetsMode, "chkPresetsMode");
            this.chkPresetsMode.BackColor = System.Drawing.Color.Transparent;
            this.chkPresetsMode.Checked = true;
            this.chkPresetsMode.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkPresetsMode.CustomControlSize = GarroLio.ECustomControlSize.Small;
            this.chkPresetsMode.Name = "chkPresetsMode";
            this.chkPresetsMode.UseVisualStyleBackColor = false;
            this.chkPresetsMode.CheckedChanged += new System.EventHandler(this.PresetsModeCheckedChanged);
            this.pnlButtons.BackColor = System.Drawing.Color.Transparent;
            this.pnlButtons.Controls.Add(this.btnMax);
            this.pnlButtons.Controls.Add(this.btnHigh);
            this.pnlButtons.Controls.Add(this.btnMid);
            this.pnlButtons.Controls.Add(this.btnLow);
            this.pnlButtons.Controls.Add(this.btnMin);
            this.pnlButtons.Controls.Add(this.lblSmoothing);
            this.pnlButtons.ControlType = GarroLio.ECustomControlType.WithoutBorder;
            resources.ApplyResources(this.pnlButtons, "pnlButtons");
            this.pnlButtons.Name = "pnlButtons";
            this.btnMax.ControlType = GarroLio.ECustomControlType.WithoutBorder;
            resources.ApplyResources(this.btnMax, "btnMax");
            this.btnMax.Icon = null;
            this.btnMax.IsExpanded = false;
            this.btnMax.IsFlatButton = false;
            this.btnMax.IsPushButton = true;
            this.btnMax.IsSelectePushButton = true;
            this.btnMax.IsToggleButton = false;
            this.btnMax.IsToggled = false;
            this.btnMax.Name = "btnMax";
            this.btnMax.PushButtonFace = null;
            this.btnHigh.ControlType = GarroLio.ECustomControlType.WithoutBorder;
            resources.ApplyResources(this.btnHigh, "btnHigh");
            this.btnHigh.Icon = null;
            this.btnHigh.IsExpanded = false;
            this.btnHigh.IsFlatButton = false;
            this.btnHigh.IsPushButton = true;
            this.btnHigh.IsSelectePushButton = true;
            this.btnHigh.IsToggleButton = false;
            this.btnHigh.IsToggled = false;
            this.btnHigh.Name = "btnHigh";
            this.btnHigh.PushButtonFace = null;
            this.btnMid.ControlType = GarroLio.ECustomControlType.WithoutBorder;
            resources.ApplyResources(this.btnMid, "btnMid");
            this.btnMid.Icon = null;
            this.btnMid.IsExpanded = false;
            this.btnMid.IsFlatButton = false;
            this.btnMid.IsPushButton = true;
            this.btnMid.IsSelectePushButton = true;
            this.btnMid.IsToggleButton = false;
            this.btnMid.IsToggled = false;
            this.btnMid.Name = "btnMid";
            this.btnMid.PushButtonFace = null;
            this.btnLow.ControlType = GarroLio.ECustomControlType.WithoutBorder;
            resources.ApplyResources(this.btnLow, "btnLow");
            this.btnLow.Icon = null;
            this.btnLow.IsExpanded = false;
            this.btnLow.IsFlatButton = false;
            this.btnLow.IsPushButton = true;
            this.btnLow.IsSelectePushButton = true;
            this.btnLow.IsToggleButton = false;
            this.btnLow.IsToggled = false;
            this.btnLow.Name = "btnLow";
            this.btnLow.PushButtonFace = null;
            this.btnMin.ControlType = GarroLio.ECustomControlType.WithoutBorder;
            resources.ApplyResources(this.btnMin, "btnMin");
            this.btnMin.Icon = null;
            this.btnMin.IsExpanded = false;
            this.btnMin.IsFlatButton = false;
            this.btnMin.IsPushButton = true;
            this.btnMin.IsSelectePushButton = true;
            this.btnMin.IsToggleButton = false;
            this.btnMin.IsToggled = false;
            this.btnMin.Name = "btnMin";
            this.btnMin.PushButtonFace = null;
            this.lblSmoothing.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.lblSmoothing, "lblSmoothing");
            this.lblSmoothing.Name = "lblSmoothing";
            this.Controls.Add(this.pnlMain);
            this.Name = "LightSmoothingControl";
            resources.ApplyResources(this, "$this");
            this.pnlMain.ResumeLayout(false);
            this.pnlMain.PerformLayout();
            this.pnlButtons.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        private void RaiseLightSmoothingChanged()
        {
            // Fires only when there are subscribers and no setter muted it; the flag is then
            // restored unconditionally, so a mute covers exactly one call.
            if ((this.LightSmoothingChanged != null) && this.notifyChanges)
            {
                this.LightSmoothingChanged(this, null);
            }
            this.notifyChanges = true;
        }
        private void SetCheckboxText()
        {
            this.chkPresetsMode.Text = this.chkPresetsMode.Checked ? this.checkboxCheckedText : this.checkboxUncheckedText;
        }
        private void PresetsModeCheckedChanged(object sender, EventArgs e)
        {
            // Layout is suspended while slider and buttons swap visibility, and tab focus is
            // allowed only in slider mode.
            this.SuspendLayout();
            this.SetCheckboxText();
            this.sldSmoothing.Visible = !this.IsPreset;
            this.pnlButtons.Visible = this.IsPreset;
            this.TabStop = !this.IsPreset;
            this.ResumeLayout();
            this.RaiseLightSmoothingChanged();
        }
        private void PushedButtonChanged(object sender)
        {
            // sender is unused; a push on any of the five buttons raises the same event.
            this.RaiseLightSmoothingChanged();
        }
        private bool notifyChanges = true;
        private string checkboxCheckedText;
        private string checkboxUncheckedText = GarroLio.LocalText.TextUnCheckedLightingLabel;
        /// <summary>
        /// Pixels that ChangeWidth adds to or removes from widths.
        /// </summary>
        private int expandWidth = 12;
        private bool expanded;
        private KButton[] lightSmoothingButtons;
        /// <summary>
        /// Set on the first ChangeWidth call and used as the base for every later button font.
        /// </summary>
        private Font initLightBtnFont;
        private RoundedPanel pnlMain;
        private KButton btnMin;
        private KButton btnLow;
        private KButton btnMid;
        private KButton btnHigh;
        private KButton btnMax;
        private KCheckBox chkPresetsMode;
        private System.Windows.Forms.Label lblSmoothing;
        private System.ComponentModel.Container components;
        private RoundedPanel pnlButtons;
        private KSlider sldSmoothing;
    }
}
