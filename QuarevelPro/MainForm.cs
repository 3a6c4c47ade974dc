using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using AldeFen;
using GarroLio;
using GarroLio.Exceptions;
using Quarevel.Controls;
using Quarevel.Utils;

namespace QuarevelPro
{
	/// <summary>The program's main window: opened images, the shown image and the menus of each job.</summary>
	public partial class MainForm : KForm
	{
		private readonly MenuStrip menu = new MenuStrip();
		private readonly RoundedPanel toolbar = new RoundedPanel();
		private readonly HelpLabel status = new HelpLabel();
		private readonly KScrollablePanel thumbnails = new KScrollablePanel();
		private readonly ScrollableDisplayableImageControl imageView = new ScrollableDisplayableImageControl();
		private readonly List<PhotoImage> images = new List<PhotoImage>();

		public MainForm()
		{
			RegistryAccess.MainAssembly = typeof(MainForm).Assembly;
			Text = LocalText.GetApplicationNameWithFullVersion(false);
			StartPosition = FormStartPosition.Manual;
			Bounds = new Rectangle(RegistryAccess.MainLeft, RegistryAccess.MainTop, RegistryAccess.MainWidth, RegistryAccess.MainHeight);
			if (RegistryAccess.MainWindowState == (int)FormWindowState.Maximized)
				WindowState = FormWindowState.Maximized;

			imageView.Dock = DockStyle.Fill;
			thumbnails.Dock = DockStyle.Left;
			thumbnails.Width = 190;
			toolbar.Dock = DockStyle.Top;
			toolbar.Height = 32;
			toolbar.Controls.Add(ToolButton(ECustomControlType.eZoomIn, 4, delegate { Zoom(1.25f); }));
			toolbar.Controls.Add(ToolButton(ECustomControlType.eZoomOut, 36, delegate { Zoom(0.8f); }));
			status.Location = new Point(72, 8);
			status.AutoSize = true;
			toolbar.Controls.Add(status);

			menu.Renderer = new MainMenuRenderer();
			menu.Dock = DockStyle.Top;
			ToolStripMenuItem file = TopMenu("&File");
			file.DropDownItems.Add("&Open...", null, delegate { OpenImages(); });
			file.DropDownItems.Add("Save &As...", null, delegate { SaveShownImageAs(); });
			// Each job adds its menu entries, from its own MainForm.*.cs file.
			AddBatchMenus();
			file.DropDownItems.Add(new ToolStripSeparator());
			file.DropDownItems.Add("E&xit", null, delegate { Close(); });
			AddHdrMenu();
			AddToneMappingMenu();
			AddBlendingMenu();
			AddFinishingMenus();
			TopMenu("&Help").DropDownItems.Add("&Register...", null, delegate { using (RegisterForm form = new RegisterForm()) form.ShowDialog(this); });
			MainMenuStrip = menu;

			// Docked controls are laid out from the last added, so the menu ends on top.
			Controls.Add(imageView);
			Controls.Add(thumbnails);
			Controls.Add(toolbar);
			Controls.Add(menu);

			GlobalProgressNotifier.Instance.ApplicationForm = this;
		}

		public ScrollableDisplayableImageControl ImageView { get { return imageView; } }

		public List<PhotoImage> Images { get { return images; } }

		/// <summary>The top-level menu of that text, made on first use.</summary>
		public ToolStripMenuItem TopMenu(string text)
		{
			foreach (ToolStripMenuItem item in menu.Items)
				if (item.Text == text) return item;
			ToolStripMenuItem made = new ToolStripMenuItem(text);
			menu.Items.Add(made);
			return made;
		}

		private KButton ToolButton(ECustomControlType type, int left, EventHandler click)
		{
			KButton button = new KButton(type);
			button.Bounds = new Rectangle(left, 2, 28, 28);
			button.Click += click;
			return button;
		}

		private void Zoom(float step)
		{
			if (imageView.Photo != null)
				imageView.ZoomFactor = Math.Max(imageView.MinimumZoomFactor, Math.Min(imageView.MaximumZoomFactor, imageView.ZoomFactor * step));
		}

		/// <summary>Shows an image in the view, which disposes it when another replaces it, and names it in the toolbar.
		/// The view takes its own reference to an opened image, so the list keeps it.</summary>
		public void ShowImage(PhotoImage photo)
		{
			if (images.Contains(photo))
				imageView.SetPhotoImageCopy(photo);
			else
				imageView.SetPhotoImage(photo);
			status.Text = string.Format("{0}  {1} x {2}, {3} bits", photo.ShortFileName, photo.Width, photo.Height, photo.BitsPerSample);
		}

		/// <summary>The message of an exception, with the file it is about where the code gives one.</summary>
		public static void ShowError(Exception e, string fileName)
		{
			QuarevelException qe = e as QuarevelException;
			MessageBox.Show(qe != null ? qe.GetFullErrorMessage(fileName) : e.Message, LocalText.GetApplicationNameWithFullVersion(false), MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		private void OpenImages()
		{
			using (OpenFileDialog dialog = new OpenFileDialog())
			{
				dialog.Filter = MiscUtils.GetImagesFiterString();
				dialog.Multiselect = true;
				dialog.InitialDirectory = RegistryAccess.LastOpenDirectory;
				if (dialog.ShowDialog(this) == DialogResult.OK)
					OpenImages(dialog.FileNames);
			}
		}

		/// <summary>Opens each file as a PhotoImage; shows the first and lists all as thumbnails.</summary>
		public void OpenImages(string[] fileNames)
		{
			foreach (PhotoImage old in images) old.Dispose();
			images.Clear();
			thumbnails.ClearControls();
			foreach (string fileName in fileNames)
			{
				try
				{
					images.Add(new PhotoImage(fileName));
				}
				catch (Exception e)
				{
					ShowError(e, fileName);
					continue;
				}
				ImagePreviewUserControl preview = new ImagePreviewUserControl(true);
				preview.Location = new Point(0, (images.Count - 1) * (preview.Height + 4));
				preview.LoadImage(fileName);
				PhotoImage photo = images[images.Count - 1];
				foreach (Control c in preview.Controls)
					c.Click += delegate { ShowImage(photo); };
				thumbnails.Controls.Add(preview);
				RegistryAccess.LastOpenDirectory = Path.GetDirectoryName(fileName);
			}
			if (images.Count > 0)
				ShowImage(images[0]);
		}

		private void SaveShownImageAs()
		{
			PhotoImage photo = imageView.Photo;
			if (photo == null) return;
			QuarevelConstants.SaveFilterElement[] filter = QuarevelConstants.GetSaveFilter(photo.BitsPerSample);
			List<string> parts = new List<string>();
			for (int i = 1; i < filter.Length; i++)
				parts.Add(string.Format("{0} (*.{1})|*.{1}", filter[i].Description, filter[i].Extension));
			using (SaveFileDialog dialog = new SaveFileDialog())
			{
				dialog.Filter = string.Join("|", parts);
				dialog.FileName = FileUtils.GetFileWithoutImageExt(photo.FileName, false);
				if (dialog.ShowDialog(this) != DialogResult.OK) return;
				try
				{
					SaveAs(photo, dialog.FileName, dialog.FilterIndex);
				}
				catch (Exception e)
				{
					ShowError(e, dialog.FileName);
				}
			}
		}

		/// <summary>Saves the image in the format of the chosen entry of its depth's save filter.</summary>
		public static void SaveAs(PhotoImage photo, string fileName, int filterIndex)
		{
			string ext = QuarevelConstants.GetSaveFilter(photo.BitsPerSample)[filterIndex].Extension;
			// The 8-bit entries of a 16-bit image write it at 8 bits; the image itself keeps its 16.
			if (photo.BitsPerSample == 16 && filterIndex > 1)
				photo.From16To8();
			// The opened file's metadata (camera, thumbnail) is copied into the saved JPEG and TIFF.
			if (photo.SourceImageFileForMetaData == null)
				photo.SourceImageFileForMetaData = photo.FileName;
			photo.FileName = Path.ChangeExtension(fileName, ext);
			bool ok;
			if (ext == QuarevelConstants.JpegDefaultExtension)
				ok = photo.Save(EImageFormatType.Jpeg);
			else if (ext == QuarevelConstants.HdrDefaultExtension)
				ok = photo.Save(EImageFormatType.Hdr);
			else if (ext == QuarevelConstants.ExrDefaultExtension)
				ok = photo.SaveAsExr(filterIndex == 3);
			else
				ok = photo.Save(photo.BitsPerSample == 32 ? EImageFormatType.Tif32 : EImageFormatType.Tiff);
			if (photo.BitsPerSample == 16)
				photo.ResetSaveTo16();
			if (!ok)
				throw new QuarevelException(LocalText.TextMsgErrSave, photo.FileName);
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			RegistryAccess.MainWindowState = (int)WindowState;
			if (WindowState == FormWindowState.Normal)
			{
				RegistryAccess.MainLeft = Left;
				RegistryAccess.MainTop = Top;
				RegistryAccess.MainWidth = Width;
				RegistryAccess.MainHeight = Height;
			}
			base.OnFormClosing(e);
		}
	}
}
