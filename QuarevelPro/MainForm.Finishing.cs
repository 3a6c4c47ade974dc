using System;
using System.Drawing;
using System.Windows.Forms;
using AldeFen;
using AldeFen.Processing;
using AldeFen.Processing.Settings;
using GarroLio;
using Quarevel.Controls;

namespace QuarevelPro
{
	/// <summary>
	/// Process > Finishing Touch, Image > Crop and Unwrap Mirror Ball, and View > Exposure and zoom steps.
	/// </summary>
	public partial class MainForm
	{
		/// <summary>Crop ratios offered, height over width; 1 leaves the box free (CropController).</summary>
		private static readonly string[] cropRatioNames = { "&Free", "&3:2", "&4:3", "&16:9", "&2:3", "3:&4" };
		private static readonly float[] cropRatios = { 1f, 2f / 3, 3f / 4, 9f / 16, 3f / 2, 4f / 3 };

		private PostProcessSettings finishingSettings;
		private CropController crop;
		/// <summary>The image the crop controller was last used on; another image gets a new controller.</summary>
		private PhotoImage cropShown;
		private float cropRatio = 1f;
		/// <summary>Whether the image could be dragged before crop mode took the mouse.</summary>
		private bool dragging;
		private ToolStripMenuItem cropItem, applyCropItem, undoCropItem, exposureUpItem, exposureDownItem, exposureResetItem;
		private ToolStripMenuItem[] cropRatioItems;

		private void AddFinishingMenus()
		{
			// The image is moved by dragging it, except while a crop box is dragged.
			imageView.AllowDragging = true;

			ToolStripMenuItem process = TopMenu("&Process");
			process.DropDownItems.Add("&Finishing Touch...", null, delegate { FinishingTouch(); });

			ToolStripMenuItem image = TopMenu("&Image");
			cropItem = new ToolStripMenuItem("&Crop", null, delegate { ToggleCropMode(); });
			// The ratios and the interpolations are items of the menu itself: Mono opens no submenu under a menu bar here.
			cropRatioItems = new ToolStripMenuItem[cropRatios.Length];
			for (int i = 0; i < cropRatios.Length; i++)
			{
				float r = cropRatios[i];
				cropRatioItems[i] = new ToolStripMenuItem("    Ratio " + cropRatioNames[i], null, delegate { SetCropRatio(r); });
				cropRatioItems[i].Checked = i == 0;
			}
			applyCropItem = new ToolStripMenuItem("&Apply Crop", null, delegate { ApplyCrop(); });
			undoCropItem = new ToolStripMenuItem("&Undo Crop", null, delegate { UndoCrop(); });
			ToolStripMenuItem unwrapLinear = new ToolStripMenuItem("Unwrap &Mirror Ball (Linear)", null, delegate { UnwrapMirrorBall(EInterpolationMethod.Linear); });
			ToolStripMenuItem unwrapCubic = new ToolStripMenuItem("Unwrap Mirror Ball (C&ubic)", null, delegate { UnwrapMirrorBall(EInterpolationMethod.Cubic); });
			image.DropDownItems.Add(cropItem);
			image.DropDownItems.AddRange(cropRatioItems);
			image.DropDownItems.AddRange(new ToolStripItem[] { applyCropItem, undoCropItem, new ToolStripSeparator(), unwrapLinear, unwrapCubic });
			image.DropDownOpening += delegate
			{
				bool shown = imageView.Photo != null;
				// A crop box belongs to the image it was started on.
				if (cropShown != imageView.Photo)
					LeaveCropMode();
				// The menu offers the crop for LDR images only.
				bool croppable = shown && imageView.Photo.IsLdr;
				cropItem.Enabled = croppable;
				applyCropItem.Enabled = croppable && crop != null && crop.CanCrop;
				undoCropItem.Enabled = croppable && crop != null && crop.UndoPossible && cropShown == imageView.Photo;
				unwrapLinear.Enabled = unwrapCubic.Enabled = shown;
			};

			ToolStripMenuItem view = TopMenu("&View");
			exposureUpItem = new ToolStripMenuItem("Exposure &Up", null, delegate { imageView.ExposureUp(); ShowExposure(); });
			exposureDownItem = new ToolStripMenuItem("Exposure &Down", null, delegate { imageView.ExposureDown(); ShowExposure(); });
			exposureResetItem = new ToolStripMenuItem("&Reset Exposure", null, delegate { imageView.ExposureLevel = 1f; ShowExposure(); });
			ToolStripMenuItem zoomIn = new ToolStripMenuItem("Zoom &In x2", null, delegate { imageView.ZoomTo(2f); });
			ToolStripMenuItem zoomOut = new ToolStripMenuItem("Zoom &Out x1/2", null, delegate { imageView.ZoomTo(0.5f); });
			view.DropDownItems.AddRange(new ToolStripItem[] { exposureUpItem, exposureDownItem, exposureResetItem, new ToolStripSeparator(), zoomIn, zoomOut });
			view.DropDownOpening += delegate
			{
				// The exposure is that of an HDR image: 32 bits a sample.
				bool hdr = imageView.Photo != null && imageView.Photo.BitsPerSample == 32;
				exposureUpItem.Enabled = exposureDownItem.Enabled = exposureResetItem.Enabled = hdr;
				zoomIn.Enabled = zoomOut.Enabled = imageView.Photo != null;
			};
		}

		/// <summary>Names the view's exposure in the toolbar: each step up halves the level the view draws with.</summary>
		private void ShowExposure()
		{
			string text = status.Text;
			int at = text.IndexOf("  exposure ");
			if (at >= 0)
				text = text.Substring(0, at);
			double ev = -Math.Log(imageView.ExposureLevel, 2);
			status.Text = text + string.Format("  exposure {0}{1:0.#} EV", ev > 0 ? "+" : "", ev);
		}

		#region Finishing touch
		private void FinishingTouch()
		{
			PhotoImage photo = imageView.Photo;
			if (photo == null) return;
			if (finishingSettings == null)
			{
				finishingSettings = new PostProcessSettings();
				finishingSettings.SetDefault();
			}
			using (FinishingTouchDialog dialog = new FinishingTouchDialog(finishingSettings))
			{
				if (dialog.ShowDialog(this) != DialogResult.OK) return;
				finishingSettings = dialog.Settings;
			}
			PostProcessor processor = new PostProcessor();
			processor.CurrentSettings = (PostProcessSettings)finishingSettings.GetCopy();
			processor.CurrentSettings.Lut16 = FinishingCurve(finishingSettings);
			processor.InputPhoto = photo;
			// The shown image is changed in place and stays the view's; its buffer is already loaded.
			processor.DisposeInput = false;
			processor.DisposeOutput = false;
			processor.LoadImagesRequired = false;
			StartJob(processor, "Applying the finishing touch...", photo);
		}

		/// <summary>
		/// The 16-bit curve of the settings' Contrast, Darks, Brightness and Shadows (-100..100), through the engine's
		/// contrast curve: Contrast is the opposite of its contrast reduction, Darks sets the darkest and Brightness the brightest
		/// histogram position, Shadows the gamma brightening. Null when all are 0.
		/// </summary>
		public static ushort[] FinishingCurve(PostProcessSettings settings)
		{
			if (settings.Contrast == 0 && settings.Darks == 0 && settings.Brightness == 0 && settings.Shadows == 0)
				return null;
			return AldeFen.Processing.Batch.Converter.ContrastLut(new float[] { -settings.Contrast / 100f, settings.Darks / 100f, settings.Brightness / 100f, settings.Shadows / 100f });
		}
		#endregion

		#region Mirror ball
		private void UnwrapMirrorBall(EInterpolationMethod method)
		{
			PhotoImage photo = imageView.Photo;
			if (photo == null) return;
			LeaveCropMode();
			MirrorBallUnwrapper unwrapper = new MirrorBallUnwrapper(method);
			unwrapper.InputPhoto = photo;
			unwrapper.DisposeInput = false;
			unwrapper.DisposeOutput = false;
			// The unwrapper swaps the image's size and buffer on its thread: the view lets go of the image meanwhile,
			// keeping it alive by a reference of its own.
			photo.GetNewRef();
			imageView.SetPhotoImage(null);
			StartJob(unwrapper, "Unwrapping the mirror ball...", photo);
		}
		#endregion

		/// <summary>
		/// Runs a processor on its own thread; when it is done the image is shown again, or the error told.
		/// </summary>
		private void StartJob(PhotoProcessor processor, string text, PhotoImage photo)
		{
			menu.Enabled = false;
			UseWaitCursor = true;
			status.Text = text;
			processor.StartProcess(delegate(IProcess process, EProcessDoneState state)
			{
				BeginInvoke((MethodInvoker)delegate
				{
					menu.Enabled = true;
					UseWaitCursor = false;
					Exception error = processor.LastException;
					processor.Dispose();
					ShowImage(photo);
					if (state == EProcessDoneState.EXCEPTION && error != null)
						ShowError(error, photo.FileName);
				});
			});
		}

		#region Crop
		private CropController Crop
		{
			get
			{
				if (crop == null || cropShown != imageView.Photo)
				{
					crop = new CropController(imageView);
					crop.SetRatio(cropRatio);
					cropShown = imageView.Photo;
				}
				return crop;
			}
		}

		private void ToggleCropMode()
		{
			if (cropItem.Checked)
			{
				LeaveCropMode();
				return;
			}
			if (imageView.Photo == null) return;
			Crop.StartCropMode();
			dragging = imageView.AllowDragging;
			imageView.AllowDragging = false;
			cropItem.Checked = true;
			status.Text = "Drag a rectangle on the image, then Image > Apply Crop";
		}

		private void LeaveCropMode()
		{
			if (!cropItem.Checked) return;
			crop.StopCropMode();
			imageView.AllowDragging = dragging;
			cropItem.Checked = false;
		}

		private void SetCropRatio(float ratio)
		{
			cropRatio = ratio;
			for (int i = 0; i < cropRatios.Length; i++)
				cropRatioItems[i].Checked = cropRatios[i] == ratio;
			if (crop != null)
				crop.SetRatio(ratio);
		}

		private void ApplyCrop()
		{
			PhotoImage photo = imageView.Photo;
			try
			{
				crop.DoCrop(photo, true);
			}
			catch (Exception e)
			{
				ShowError(e, photo.FileName);
			}
			LeaveCropMode();
			cropShown = imageView.Photo;
			ShowImage(imageView.Photo);
		}

		private void UndoCrop()
		{
			LeaveCropMode();
			PhotoImage cropped = imageView.Photo;
			crop.UndoCrop();
			cropShown = imageView.Photo;
			int index = images.IndexOf(cropped);
			if (index >= 0)
				images[index] = imageView.Photo;
			imageView.Photo.FileName = cropped.FileName;
			ShowImage(imageView.Photo);
		}
		#endregion
	}

	/// <summary>The settings of the finishing touch, as PostProcessSettings holds them.</summary>
	public class FinishingTouchDialog : KForm
	{
		private readonly PostProcessSettings settings;
		private readonly UpDownControl amount, radius, threshold;
		private readonly UpDownControl[] colours = new UpDownControl[8];
		private readonly UpDownControl contrast, brightness, darks, shadows;
		private static readonly string[] colourNames = { "Red", "Orange", "Yellow", "Green", "Aqua", "Blue", "Purple", "Magenta" };

		public FinishingTouchDialog(PostProcessSettings current)
		{
			settings = (PostProcessSettings)current.GetCopy();
			Text = "Finishing Touch";
			MaximizeBox = MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(528, 340);

			RoundedPanel sharpening = DialogLayout.Group(this, "Sharpening", 8, 8, 250, 110);
			amount = Field(sharpening, "Amount", 24, 0, 500, 0, (decimal)settings.SharpenAmount);
			radius = Field(sharpening, "Radius", 52, 0.1m, 10, 1, (decimal)settings.SharpenRadius);
			threshold = Field(sharpening, "Threshold", 80, 0, 255, 0, (decimal)settings.SharpenThreshold);
			RoundedPanel curve = DialogLayout.Group(this, "Tone curve", 8, 126, 250, 138);
			contrast = Field(curve, "Contrast", 24, -100, 100, 0, settings.Contrast);
			brightness = Field(curve, "Brightness", 52, -100, 100, 0, settings.Brightness);
			darks = Field(curve, "Darks", 80, -100, 100, 0, settings.Darks);
			shadows = Field(curve, "Shadows", 108, -100, 100, 0, settings.Shadows);

			RoundedPanel saturation = DialogLayout.Group(this, "Saturation by colour", 270, 8, 250, 256);
			int[] values = { settings.Red, settings.Orange, settings.Yellow, settings.Green, settings.Aqua, settings.Blue, settings.Purple, settings.Magenta };
			for (int i = 0; i < colours.Length; i++)
				colours[i] = Field(saturation, colourNames[i], 24 + i * 28, -100, 100, 0, values[i]);

			KButton ok = DialogLayout.Button("OK", null);
			ok.DialogResult = DialogResult.OK;
			DialogLayout.Place(this, ok, null, 352, 274, 80);
			KButton cancel = DialogLayout.Button("Cancel", null);
			cancel.DialogResult = DialogResult.Cancel;
			DialogLayout.Place(this, cancel, null, 440, 274, 80);
			AcceptButton = ok;
			CancelButton = cancel;
		}

		/// <summary>The settings as the dialog leaves them.</summary>
		public PostProcessSettings Settings
		{
			get
			{
				settings.SharpenAmount = (float)amount.Value;
				settings.SharpenRadius = (float)radius.Value;
				settings.SharpenThreshold = (float)threshold.Value;
				settings.Contrast = (int)contrast.Value;
				settings.Brightness = (int)brightness.Value;
				settings.Darks = (int)darks.Value;
				settings.Shadows = (int)shadows.Value;
				settings.Red = (int)colours[0].Value;
				settings.Orange = (int)colours[1].Value;
				settings.Yellow = (int)colours[2].Value;
				settings.Green = (int)colours[3].Value;
				settings.Aqua = (int)colours[4].Value;
				settings.Blue = (int)colours[5].Value;
				settings.Purple = (int)colours[6].Value;
				settings.Magenta = (int)colours[7].Value;
				return settings;
			}
		}

		private static UpDownControl Field(Control group, string text, int y, decimal min, decimal max, int decimals, decimal value)
		{
			DialogLayout.Place(group, new Label(), text, 10, y + 4, 110);
			UpDownControl field = new UpDownControl();
			field.Minimum = min;
			field.Maximum = max;
			field.DecimalPlaces = decimals;
			field.Increment = decimals > 0 ? 0.1m : 1;
			field.Value = Math.Max(min, Math.Min(max, value));
			field.Name = text;
			DialogLayout.Place(group, field, null, 125, y, 100);
			return field;
		}
	}
}
