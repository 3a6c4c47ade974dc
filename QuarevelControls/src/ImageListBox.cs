using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using AldeFen;

namespace Quarevel.Controls
{
	/// <summary>
	/// A caption (Text) above a list of images shown by file name, with one image selected.
	/// SelectionChanged is raised only when the user picks another image, never for changes
	/// made through Images, SelectedImage or SelectedImageIndex.
	/// </summary>
	public class ImageListBox : UserControl
	{
		private Label lblCaption;
		private ListBox lstImages;
		private PhotoImage[] images = new PhotoImage[0];
		private bool settingFromCode;

		public event EventHandler SelectionChanged;

		public ImageListBox()
		{
			lblCaption = new Label();
			lblCaption.Dock = DockStyle.Top;
			lblCaption.Height = 16;
			lblCaption.BackColor = Color.Transparent;
			lblCaption.ForeColor = ControlImages.DefaultFontColor;

			lstImages = new ListBox();
			lstImages.Dock = DockStyle.Fill;
			lstImages.IntegralHeight = false;
			lstImages.SelectedIndexChanged += new EventHandler(ListSelectedIndexChanged);

			Controls.Add(lstImages);
			Controls.Add(lblCaption);
			Size = new Size(230, 96);
		}

		/// <summary>
		/// The caption shown above the list.
		/// </summary>
		[Browsable(true)]
		public override string Text
		{
			get { return lblCaption.Text; }
			set { lblCaption.Text = value; }
		}

		/// <summary>
		/// The images listed, in order. Assigning selects the first one; null lists nothing.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public PhotoImage[] Images
		{
			get { return images; }
			set
			{
				images = value ?? new PhotoImage[0];
				settingFromCode = true;
				try
				{
					lstImages.BeginUpdate();
					lstImages.Items.Clear();
					foreach (PhotoImage image in images)
						lstImages.Items.Add(image == null ? string.Empty : image.ShortFileName);
					lstImages.EndUpdate();
					lstImages.SelectedIndex = images.Length > 0 ? 0 : -1;
				}
				finally
				{
					settingFromCode = false;
				}
			}
		}

		/// <summary>
		/// Index of the selected image in Images, or -1. Out-of-range values clear the selection.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int SelectedImageIndex
		{
			get { return lstImages.SelectedIndex; }
			set
			{
				settingFromCode = true;
				try
				{
					lstImages.SelectedIndex = (value >= 0 && value < images.Length) ? value : -1;
				}
				finally
				{
					settingFromCode = false;
				}
			}
		}

		/// <summary>
		/// The selected image, or null. Assigning an image that is not in Images clears the
		/// selection; images are matched by reference.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public PhotoImage SelectedImage
		{
			get
			{
				int index = SelectedImageIndex;
				return index >= 0 && index < images.Length ? images[index] : null;
			}
			set { SelectedImageIndex = Array.IndexOf(images, value); }
		}

		private void ListSelectedIndexChanged(object sender, EventArgs e)
		{
			if (!settingFromCode && SelectionChanged != null)
				SelectionChanged(this, EventArgs.Empty);
		}
	}
}
