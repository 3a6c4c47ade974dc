/*
 * Lets the user pick two different images from one array, using two stacked ImageListBox lists.
 * Each list shows every image except the one chosen in the other, so the same image cannot be
 * picked in both. The choices are kept as indices into the full array. When a list's selection
 * changes, the image is mapped back to its index, both lists are rebuilt, and SelectionChanged is
 * raised.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Quarevel.Controls;
using AldeFen;
using GarroLio;
using AldeFen.Processing;

namespace Quarevel.Controls.Blending {
	public class TwoImagesControl : ProcessingSettingsControl
	{
		public event EventHandler SelectionChanged;

		private System.Windows.Forms.Panel panelOuter;
		private System.ComponentModel.Container components = null;

		private ImageListBox ctrlFirst;
		private ImageListBox ctrlSecond;

		private void FireSelectionChanged()
		{
			if( SelectionChanged != null ){
				SelectionChanged(this, new EventArgs() );
			}
		}

		/// <summary>
		/// Copies the array while skipping one position: for A, B, C and index 1 the result is A,
		/// C. An index outside the array removes nothing.
		/// </summary>
		private PhotoImage[] GetImagesLessOne(int indexToRemove)
		{
			ArrayList images = new ArrayList();
			int i = 0;

			foreach ( PhotoImage img in this.images )
			{
				if (i != indexToRemove)
				{
					images.Add(img);
				}
				i++;
			}

			return (PhotoImage[])images.ToArray( typeof(PhotoImage) );
		}

		/// <summary>
		/// With A, B, C and indices 0 and 2, the first list holds A, B and the second holds B, C.
		/// </summary>
		private void SetInnerLists()
		{
			ctrlFirst.Images = GetImagesLessOne(secondSelected);
			ctrlSecond.Images = GetImagesLessOne(firstSelected);

			ctrlFirst.SelectedImage = images[firstSelected];
			ctrlSecond.SelectedImage = images[secondSelected];
		}

		private PhotoImage[] images;
		public PhotoImage[] Images{
			get{ return images; }
			// For A, B, C the first list holds A, C and the second holds B, C, so index 0 in each
			// selects A and B.
			set{
				images = value;
				firstSelected = 0;
				secondSelected = 1;
				ctrlFirst.Images = GetImagesLessOne(secondSelected);
				ctrlFirst.SelectedImageIndex = 0;
				ctrlSecond.Images = GetImagesLessOne(firstSelected);
				ctrlSecond.SelectedImageIndex = 0;
			}
		}

		private int firstSelected = 0;
		public PhotoImage FirstSelected{
			get{ return images[firstSelected]; }
			// Finds the image with ==, where the first match wins; an image not in the array
			// leaves the choice unchanged.
			set{
				for(int i = 0; i < images.Length; i++){
					if ( images[i] == value )
					{
						firstSelected = i;
						SetInnerLists();
						return;
					}
				}
			}
		}

		private int secondSelected = 1;
		public PhotoImage SecondSelected{
			get{ return images[secondSelected]; }
			set{
				for(int i = 0; i < images.Length; i++){
					if ( images[i] == value )
					{
						secondSelected = i;
						SetInnerLists();
						return;
					}
				}
			}
		}
		public int GetIndexImage1()
		{
			return firstSelected;
		}

		public int GetIndexImage2()
		{
			return secondSelected;
		}
		
		public int IndexImage1
		{
			get
			{
				return firstSelected;
			}
			// The value is used directly as an index into Images, so it must be a valid position.
			set
			{
				firstSelected = value;
				SetInnerLists();
			}
		}

		public int IndexImage2
		{
			get
			{
				return secondSelected;
			}
			set
			{
				secondSelected = value;
				SetInnerLists();
			}
		}

		public bool HasMoreThanTwoImages{
			get{ return (images != null && images.Length > 2); }
		}

		public TwoImagesControl()
		{
			InitializeComponent();
		}
		/// <summary>
		/// Only this constructor creates the two lists, so the selection members rely on it.
		/// </summary>
		public TwoImagesControl(PhotoImage[] images)
			: this()
		{
			this.images = images;
			
			ctrlFirst = new ImageListBox();
			ctrlFirst.Location = new Point(0, 0);
			ctrlFirst.Size = new Size(230, 96);
			ctrlFirst.Text = LocalText.BlendingImage1;

			ctrlSecond = new ImageListBox();
			ctrlSecond.Location = new Point(0, ctrlFirst.Height);
			ctrlSecond.Size = new Size(230, 96);
			ctrlSecond.Text = LocalText.BlendingImage2;

			panelOuter.Controls.Add(ctrlFirst);
			panelOuter.Controls.Add(ctrlSecond);

			SetInnerLists();

			// Handlers are attached after the initial fill, so SetInnerLists here cannot call back
			// into the selection handlers.
			ctrlFirst.SelectionChanged += new EventHandler(FirstSelectionChanged);
			ctrlSecond.SelectionChanged += new EventHandler(SecondSelectionChanged);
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
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TwoImagesControl));
			this.panelOuter = new System.Windows.Forms.Panel();
			this.SuspendLayout();
			// 
			// panelOuter
			// 
			this.panelOuter.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(96)), ((System.Byte)(96)), ((System.Byte)(96)));
			resources.ApplyResources(this.panelOuter, "panelOuter");
			this.panelOuter.Name = "panelOuter";
			// 
			// TwoImagesControl
			// 
			this.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(96)), ((System.Byte)(96)), ((System.Byte)(96)));
			this.Controls.Add(this.panelOuter);
			this.Name = "TwoImagesControl";
			resources.ApplyResources(this, "$this");
			this.ResumeLayout(false);
		}
		#endregion

		private void FirstSelectionChanged(object sender, EventArgs e)
		{
			this.FirstSelected = ctrlFirst.SelectedImage;
			FireSelectionChanged();
		}
		private void SecondSelectionChanged(object sender, EventArgs e)
		{
			this.SecondSelected = ctrlSecond.SelectedImage;
			FireSelectionChanged();
		}
		
		/// <summary>
		/// The control has no sliders, tooltips or settings fields, so these overrides are left
		/// empty.
		/// </summary>
		public override void SetToolTips()
		{
		}
		
		protected override void SetSliderDefaultValues()
		{
		}
		
		protected override void SetSettingsValue()
		{
		}
	}
}
