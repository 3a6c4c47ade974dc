/*
 * A collapsible panel. Clicking the button, the arrow picture or the icon flips Expanded. Flipping
 * it resizes the control between its remembered full size and a collapsed height just below the
 * button, swaps the arrow image, and raises ExpandedChanging before and ExpandedChanged after.
 * SetBoundsCore keeps originalSize current, and the expandedChanging flag stops it from recording
 * the toggle's own resize. When ShowIcon has a bitmap and the control is collapsed,
 * SetButtonVisibility shows the icon in place of the button and narrows the control to the icon's
 * right edge.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Design;


namespace Quarevel.Controls
{
	[Designer(typeof(System.Windows.Forms.Design.ParentControlDesigner))]
	public class DisclosureControl : System.Windows.Forms.UserControl
	{		
		private System.Windows.Forms.PictureBox imgArrow;

		// The size of the bar when it is expanded
		private Size originalSize;

		// Like originalSize but independent of the Display settings,
		// in a 96dpi display (scale factor of 1.0) this is equal to originalSize
		private Size dpiIndependentOriginalSize;

		private bool expanded = true;
        private KButton btnExpand;
		private string buttonText = "ButtonText";
		private bool buttonUsesBackgroundImage = true;
		private bool hideButton;
		private bool showIcon;
		private System.Drawing.Bitmap arrowIcon;
		private Size originalButtonSize = Size.Empty;
		/// <summary>
		/// True only inside the Expanded setter, so SetBoundsCore neither records nor scales
		/// originalSize from the collapse or expand resize.
		/// </summary>
		private bool expandedChanging;
		private System.ComponentModel.Container components;

		public event EventHandler ExpandedChanging;
		public event EventHandler ExpandedChanged;

		protected void OnExpandedChanging(EventArgs e)
		{
			if (ExpandedChanging != null)
				ExpandedChanging(this, e);
		}

		public bool UseBackgroundImage
		{
			get
			{
				return buttonUsesBackgroundImage;
			}
			set
			{
				buttonUsesBackgroundImage = value;
				btnExpand.IsFlatButton = !value;
			}
		}

		private void SetButtonVisibility()
		{
			// The button stays visible unless HideButtonWhenExpanded is set and the control is
			// expanded.
			btnExpand.Visible = !hideButton || !Expanded;
			// Icon mode applies only when collapsed. The icon is centred on the arrow's vertical
			// centre, e.g. arrow Top 4 and Height 16 give centre 12, and a 10-pixel icon then gets
			// yLoc 12 - 5 - 1 = 6.
			if (showIcon && !Expanded && arrowIcon != null)
			{
				int yCenter = imgArrow.Top + imgArrow.Height / 2;
				int yLoc = yCenter - arrowIcon.Height / 2 - 1;
				imgIcon.Location = new Point(this.imgArrow.Right - IconWidthAdjust, yLoc);
				imgIcon.Size = arrowIcon.Size;
				if (imgIcon.Image != arrowIcon)
					imgIcon.Image = arrowIcon;
				imgIcon.Visible = true;
				btnExpand.Visible = false;
				imgArrow.Visible = true;
				this.Size = new Size(imgIcon.Right, this.Height);
			}
			else
			{
				imgArrow.Visible = showIcon && arrowIcon != null;
				imgIcon.Visible = false;
			}
		}

		public Color ButtonForeColor
		{
			get
			{
				return btnExpand.ForeColor;
			}
			set
			{
				btnExpand.ForeColor = value;
			}
		}

		/// <summary>
		/// Shifts the button by the Left and Top margins and shrinks it by Right and Bottom, e.g.
		/// Padding(2,3,4,5) on a button at (10,10) sized 80x20 gives (12,13) sized 76x15.
		/// </summary>
		public void SetExpandButtonMargins(Padding margin)
		{
			Point location = btnExpand.Location;
			location.X += margin.Left;
			location.Y += margin.Top;
			Size size = btnExpand.Size;
			size.Width -= margin.Right;
			size.Height -= margin.Bottom;
			btnExpand.Size = size;
			btnExpand.Location = location;
		}

		protected void OnExpandedChanged(EventArgs e)
		{
			// Visibility is settled before listeners run, so handlers see the final layout.
			SetButtonVisibility();
			if (ExpandedChanged != null) ExpandedChanged(this, e);
		}

		private const int IconWidthAdjust = 3;

		private PictureBox imgIcon;

		public DisclosureControl()
		{
			SetStyle(ControlStyles.SupportsTransparentBackColor, true);
			InitializeComponent();
			// InitializeComponent sets IsExpanded to false, while the control starts expanded.
			btnExpand.IsExpanded = Expanded;

			// This seems more convenient than trying to position the thing twice
			int xDelta = btnExpand.Left - imgArrow.Left;

			// The button is stretched left onto the arrow's spot, e.g. arrow Left 4 and button
			// Left 20 move the button to 4 and widen it by 16, and the arrow is hidden.
			imgArrow.Visible = false;
			btnExpand.Location= new Point(btnExpand.Left - xDelta, btnExpand.Top);
			btnExpand.Size = new Size(btnExpand.Width + xDelta, btnExpand.Height);
            
			// The icon picture sits beside the arrow and toggles Expanded when clicked, like the
			// button.
			imgIcon = new PictureBox();
			imgIcon.Location = new Point(imgArrow.Left, imgArrow.Top + 2);
			imgIcon.Size = imgArrow.Size;
			imgIcon.Visible = false;
			imgIcon.Click += this.ButtonExpandClick;

			imgArrow.Parent.Controls.Add(imgIcon);
            

			imgArrow.Image = ControlImages.GetImage("DisclosureArrowExpanded");
			SetButtonVisibility();

			this.BorderStyle= BorderStyle.None;

			btnExpand.TabStop = false;
		}

	    /// <summary>
	    /// Only direct children are checked; returns the first focused one, or null.
	    /// </summary>
	    public Control ActiveControl
	    {
	        get
	        {
	            Control activeControl = null;
	            foreach ( Control control in Controls )
	            {
	                if ( control.Focused )
	                {
	                    activeControl = control;
	                    break;
	                }
	            }
	            return activeControl;
	        }
	    }

	    protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
		{
			// In the designer a collapsed control keeps its height and has its width forced to
			// originalSize.Width.
			if (DesignMode && !expandedChanging && !Expanded &&
				Width != 0 && Height != 0)
			{
				width = this.originalSize.Width;
				height = this.Height;
			}

			if (Width != 0 && Height != 0 && !expandedChanging)
			{
				// A run-time resize of a collapsed control scales originalSize by the same ratios,
				// but only when both dimensions change. For example, 200x40 resized to 300x60
				// turns an originalSize of 200x300 into 300x450.
				double f = ((double)width / Width);
				double f2 = ((double)height / Height);

				if (!expanded && !DesignMode &&
					Math.Abs(1 - f) > 0.0001 && Math.Abs(1 - f2) > 0.0001)
					originalSize = new Size((int)(  originalSize.Width * f),
						(int)(originalSize.Height * f2));
			}

			base.SetBoundsCore(x, y, width, height, specified);
			// While expanded, any resize not made by the toggle becomes the new full size.
			if (expanded && !expandedChanging)
			{
				originalSize = this.Size;

				if (showIcon && !Expanded && arrowIcon != null)
				{
					originalSize.Height = arrowIcon.Height;
				}
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code

		/// <summary>
		/// Serialized so the designer persists the expanded size.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public Size SizeOriginal
		{
			get
			{
				return originalSize;
			}
			set
			{
				this.dpiIndependentOriginalSize = value;
				originalSize = value;
			}
		}

		[Localizable(true)]
		public Point ButtonLocation
		{
			get
			{
				return btnExpand.Location;
			}
			set
			{
				btnExpand.Location = value;
			}
		}

		[Localizable(true),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)
		]
		public Size ButtonSize
		{
			get
			{
				return btnExpand.Size;
			}
			set
			{
				btnExpand.Size = value;
				// Only the first size assigned is kept.
				if (originalButtonSize == Size.Empty) originalButtonSize = value;
			}
		}

		[Localizable(true)]
		public string ButtonText
		{
			get
			{
				return buttonText;
			}
			set
			{
				buttonText = value;
				SetButtonText();
			}
		}

		[DefaultValue(false)]
		public bool HideButtonWhenExpanded
		{
			get
			{
				return hideButton;
			}
			set
			{
				hideButton = value;
				SetButtonVisibility();
			}
		}

		[DefaultValue(true)]
		public bool Expanded
		{
			get
			{
				return expanded;
			}
			set
			{
				// Same value is a no-op. The parent form's layout stays suspended for the whole
				// change, and the finally block clears the flag and resumes layout even if a
				// handler throws.
				if (expanded != value)
				{
					if (this.ParentForm != null) this.ParentForm.SuspendLayout();

					try
					{
						expandedChanging = true;

						OnExpandedChanging(new EventArgs());


						// GetSize runs before expanded is updated; the flag keeps this resize from
						// overwriting originalSize.
						this.Size = GetSize(value);

						expanded = btnExpand.IsExpanded = value;

						if (expanded) imgArrow.Image = ControlImages.GetImage("DisclosureArrowExpanded");
						else imgArrow.Image = ControlImages.GetImage("DisclosureArrow");
						
						SetButtonText();

						
						OnExpandedChanged(new EventArgs());
					}
					finally
					{
						expandedChanging = false;

						if (this.ParentForm != null) this.ParentForm.ResumeLayout();
					}
				}
			}
		}

		/// <summary>
		/// Reports true only when a bitmap is also set. Setting it does not relayout until
		/// SetButtonVisibility next runs.
		/// </summary>
		public bool ShowIcon
		{
			get
			{
				return showIcon && arrowIcon != null;
			}
			set
			{
				showIcon = value;
			}
		}

		public Bitmap ImageIcon
		{
			get
			{
				return arrowIcon;
			}
			set
			{
				arrowIcon =  value; 
			}
		}


		public Size GetSize(bool expanded)
		{
			Size ret;
			if (expanded)
			{
				ret = originalSize;
			}
			else
			{
				// Width is kept and height ends 10 pixels below the button, e.g. button Top 4 and
				// Height 20 give 34.
				ret = new Size(this.Size.Width, btnExpand.Bottom + 10);
			}
			return ret;
		}


		private void SetButtonText()
		{
			btnExpand.Text = buttonText;
		}
	
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources 
				= new System.ComponentModel.ComponentResourceManager(typeof(DisclosureControl));
			this.imgArrow = new System.Windows.Forms.PictureBox();
			this.btnExpand = new Quarevel.Controls.KButton();
			((System.ComponentModel.ISupportInitialize)(this.imgArrow)).BeginInit();
			this.SuspendLayout();
			// 
			// imgArrow
			// 
			resources.ApplyResources(this.imgArrow, "imgArrow");
			this.imgArrow.Name = "imgArrow";
			this.imgArrow.TabStop = false;
			this.imgArrow.Click += new System.EventHandler(this.LabelArrowClick);
			// 
			// btnExpand
			// 
			this.btnExpand.ControlType = (GarroLio.ECustomControlType)(11);
			this.btnExpand.Icon = null;
			resources.ApplyResources(this.btnExpand, "btnExpand");
			this.btnExpand.IsExpanded = false;
			this.btnExpand.IsPushButton = false;
			this.btnExpand.IsSelectePushButton = true;
			this.btnExpand.IsToggleButton = false;
			this.btnExpand.IsToggled = false;
			this.btnExpand.Name = "btnExpand";
			this.btnExpand.PushButtonFace = null;
			this.btnExpand.Click += new System.EventHandler(this.ButtonExpandClick);
			// 
			// DisclosureControl
			// 
			this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(190)))), ((int)(((byte)(190)))), ((int)(((byte)(190)))));
			this.Controls.Add(this.btnExpand);
			this.Controls.Add(this.imgArrow);
			this.Name = "DisclosureControl";
			((System.ComponentModel.ISupportInitialize)(this.imgArrow)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// When the state changes, the Expanded setter has already synced IsExpanded.
		/// </summary>
		private void ButtonExpandClick(object sender, System.EventArgs e)
		{
			Expanded = !Expanded;
			btnExpand.IsExpanded = Expanded;
		}

		private void LabelArrowClick(object sender, System.EventArgs e)
		{
			Expanded = !Expanded;
			btnExpand.IsExpanded = Expanded;
		}
	}
}
