using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Quarevel.Utils;


namespace Quarevel.Controls
{
	/// <summary>
	/// List box that owner-draws each item, with an optional icon left of its text.
	/// </summary>
	public class KListBox : ListBox
	{
		#region ****************** Properties ***********************
		protected bool InDesignMode
		{
			get
			{
				// Obviously this is what we need to test in the designer...
				if (this.DesignMode)
					return true;
				// But this flag is not always set in the designer, so also check the usage mode
				return LicenseManager.UsageMode == LicenseUsageMode.Designtime;
			}
		}
		#endregion

		#region ****************** Public methods *******************

		/// <summary>
		/// Setting DrawMode can throw in the designer; the exception is swallowed only there.
		/// </summary>
		public KListBox()
		{
			try
			{
				this.DrawMode = DrawMode.OwnerDrawFixed;
			}
			catch (Exception ex)
			{
				// -- If the designMode flag is set here, and not before, 
				// then it's OK.
				if (!InDesignMode)
					throw new Exception(String.Format("Designer mode not set: {0}\n{1}", DesignMode, ex.ToString()));
			}
		}

		//----------------------------------------------------------------
		protected override void OnEnter(EventArgs e)
		{
			base.OnEnter(e);
		}

		/// <summary>
		/// Scales the icon to the item height, keeping its aspect ratio. A 32x16 icon with item
		/// height 13 gives a ratio of 0.8125 and a width of 26. A new bitmap is created on every
		/// call.
		/// </summary>
		private Bitmap GetFittingIcon(Bitmap icon)
		{
			Size iconSize = icon.Size;
			int height = ItemHeight;

			float heightRatio = (float)height / (float)iconSize.Height;

			int width = (int)(iconSize.Width * heightRatio);

			Bitmap iconResized = new Bitmap(width, height);

			Graphics g = Graphics.FromImage(iconResized);
			g.DrawImage(icon, new Rectangle(0, 0, width, height));
			g.Dispose();

			return iconResized;
		}


		public void AddIconItem(Bitmap icon, string text)
		{
			Bitmap iconRes = GetFittingIcon(icon);

			ListItem item = new ListItem(text, iconRes);
			this.Items.Add(item);
		}

		public void AddFolderItem(string text)
		{
			Bitmap icon = ControlImages.GetImage("FolderIcon");

			AddIconItem(icon, text);
		}

		//----------------------------------------------------------------
		protected override void OnDrawItem(DrawItemEventArgs e)
		{
			// In the designer nothing is drawn.
			if (InDesignMode)
				return;

			//-- Always call base() to raise the drawing event for derived classes
			base.OnDrawItem(e);

			//-- Clear the background color
			e.DrawBackground();

			//-- Draw the element
			Graphics g = e.Graphics;

			Bitmap icon = null;
			int newOffset = 0;

			// Only ListItem entries carry an icon; other objects are drawn as text alone. e.Index
			// is -1 when there is no item to draw.
			if (e.Index >= 0 && Items[e.Index] != null && Items[e.Index] is ListItem)
			{
				//-- Get the drawing object reference
				ListItem item = (ListItem)Items[e.Index];

				//-- Reference the Image to be drawn
				icon = item.Icon;
				//-- Draw the selected Image onto the Graphics pane of the ListBox's item, begins at the bound's top left point..
				if (icon != null)
				{
					// The icon is drawn at its own pixel size, which already matches the item
					// height, and the text then starts after its width.
					g.DrawImage(icon, new Rectangle(e.Bounds.Location, icon.Size), new Rectangle(0, 0, icon.Size.Width, icon.Size.Height), GraphicsUnit.Pixel);
					newOffset += icon.Width;
				}
			}

			if (e.Index >= 0)
				g.DrawString(Items[e.Index].ToString(),
					e.Font,
					new SolidBrush(e.ForeColor),
					new Rectangle(e.Bounds.X + newOffset,
								  e.Bounds.Y,
								  e.Bounds.Width - newOffset,
								  e.Bounds.Height)
				);
		}
		#endregion

		#region ****************** Draw Utility Class ***************

		/// <summary>
		/// Item shown by KListBox; ToString returns the text because the list and OnDrawItem use it
		/// for display.
		/// </summary>
		public class ListItem
		{
			private string txt;
			private Bitmap icon;

			public Bitmap Icon
			{
				get { return icon; }
				set { icon = value; }
			}

			public string Text
			{
				get { return txt; }
				set { txt = value; }
			}

			/// <summary>
			/// Create the object
			/// </summary>
			/// <param name="txt">Text to be shown in the ListBox item</param>
			/// <param name="icon">Image to be shown before the text</param>
			public ListItem(string txt, Bitmap icon)
			{
				this.txt = txt;
				this.icon = icon;
			}
			/// <summary>
			/// Returns the item text
			/// </summary>
			public override string ToString()
			{
				return txt;
			}
		}

		#endregion 
	}
}
