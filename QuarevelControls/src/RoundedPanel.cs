/*
 * Paints a panel background from skin artwork chosen by ControlType. The artwork is loaded and
 * sliced on the first paint, then joined to the panel's current size on every paint. The title-bar
 * type also loads a disabled set, which is used while Enabled is false. The settings edit box type
 * gets only the plain base background.
 */
using Quarevel.Controls;
using GarroLio;
using System.Drawing;
using System.Windows.Forms;

namespace Quarevel.Controls
{
	public class RoundedPanel : Panel
	{
		private Bitmap[] images;
		private Bitmap[] imagesDisabled;
		private int cWidth, cHeight;

		public RoundedPanel()
		{
			this.BackColor = Color.FromArgb(190,190,190);
			this.ResizeRedraw = true;
		}

		private ECustomControlType ctrlType;

		public ECustomControlType ControlType
		{
			get { return ctrlType; }
			set { ctrlType=value; }
		}

		/// <summary>
		/// Each matching test overrides the default, so any type not listed here, apart from the
		/// title bar, uses the "GroupBox" artwork.
		/// </summary>
		private void SliceImages()
		{
			string resourceName="GroupBox";
			if (ctrlType==ECustomControlType._GroupBoxWorkflow)
				resourceName="GroupBoxWorkflow";
            if (ctrlType == ECustomControlType._GroupBoxTutorial)
                resourceName = "GroupBoxTutorial";
            if (ctrlType == ECustomControlType._TabBox)
                resourceName = "TabBox";
            if (ctrlType == ECustomControlType._GroupBoxSettings)
                resourceName = "GroupBoxSettings";
            if (ctrlType == ECustomControlType._GroupBoxSettingsSingle)
                resourceName = "GroupBoxSettingsSingle";

			if (ctrlType==ECustomControlType._TitleBar)
			{
				resourceName = "Windowframe_Titlebar";
				Bitmap image = ControlImages.GetImage(resourceName);
				// itemSize is half the image height, and indices 0 and 1 are loaded with that size
				// as the enabled and disabled strips.
				Size itemSize = new Size(image.Width, image.Height / 2);
				images = ControlImages.SliceImage(ControlImages.GetImage(resourceName, true, 0, itemSize));		// enabled
				imagesDisabled = ControlImages.SliceImage(ControlImages.GetImage(resourceName, true, 1, itemSize));	// disabled
			}
			else
			{
				Bitmap image = ControlImages.GetImage(resourceName);
                images = ControlImages.SliceImage(image);
			}
		}

		protected override void OnPaintBackground(PaintEventArgs pevent)
		{
			base.OnPaintBackground(pevent);
            if (ControlType == ECustomControlType._SettingsEditBox)
                return;

			// Slicing happens once. Changing ControlType after the first paint does not reload the
			// artwork.
			if(images==null)
			{
				SliceImages();
				cWidth = images[0].Width;
				cHeight = images[0].Height;
			}
			
			// imagesDisabled is set only for the title-bar type, so other types use the same
			// images whether enabled or not.
			Bitmap[] i = (imagesDisabled != null && !this.Enabled) ? imagesDisabled : images;

			if (Size!=Size.Empty)
			{
                Bitmap result = ControlImages.BuildJoinedControl(i, Size, false);
				// When no joined bitmap comes back, only the base background stays painted.
				if (result==null)
					return;

				pevent.Graphics.DrawImage(result, 0, 0);
			}
		}
	}
}
