/*
 * Drives the main window end to end: each test writes small generated JPEGs into its own temporary
 * folder, opens them in a shown MainForm, works its menus, panels and mouse handlers, then checks
 * painted pixels, processing-server memory blocks, dialog texts or the settings panels reopen
 * with. Helpers use reflection to read private fields and call protected handlers, standing in for
 * user input and for state the form does not expose. Work that finishes later is awaited by
 * pumping the message loop on the test thread rather than blocking it. The constructor initialises
 * the memory manager before any form exists, and Dispose deletes the folder with everything
 * written into it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AldeFen;
using AldeFen.Processing.Settings;
using GarroLio;
using Quarevel.Controls;
using Quarevel.Controls.Blending;
using Quarevel.Controls.ToneMapping;
using QuarevelPro;
using Xunit;

namespace Quarevel.Tests.MainWindow
{
	/// <summary>
	/// Sharing this collection with RegistrationTests makes xUnit run both classes one after
	/// another, since both touch the registry and the process-wide memory manager.
	/// </summary>
	[Collection("Registry and memory")]
	public class MainWindowTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for every test, so each test gets a fresh folder named by a
		/// new GUID.
		/// </summary>
		private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "main_window_" + Guid.NewGuid().ToString("N"))).FullName;

		public void Dispose()
		{
			// Deleting recursively also removes the HDR file the crop test writes beside its JPEG.
			Directory.Delete(folder, true);
		}

		private static bool Near(Color c, Color expected)
		{
			// The summed channel difference must stay under 60 to allow for JPEG artefacts and
			// view scaling; for example (240, 10, 5) against red gives 15 + 10 + 5 = 30, which
			// counts as near.
			return Math.Abs(c.R - expected.R) + Math.Abs(c.G - expected.G) + Math.Abs(c.B - expected.B) < 60;
		}

		public MainWindowTests()
		{
			// Runs before each test, ahead of any MainForm being created.
			MemoryManager.Initialize(RegistryAccess.UseMemoryManager, true);
		}

		/// <summary>A JPEG file of that size, left part red up to redWidth, the rest blue, both at that brightness.</summary>
		private string Jpeg(int width, int height, int redWidth, int brightness = 255)
		{
			// A fresh GUID per file lets one test write several images without clashes.
			string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".jpg");
			using (Bitmap picture = new Bitmap(width, height, PixelFormat.Format24bppRgb))
			{
				using (Graphics g = Graphics.FromImage(picture))
				using (Brush red = new SolidBrush(Color.FromArgb(brightness, 0, 0)), blue = new SolidBrush(Color.FromArgb(0, 0, brightness)))
				{
					g.FillRectangle(red, 0, 0, redWidth, height);
					// With redWidth equal to width this rectangle has zero width and the whole
					// picture is red; a brightness of 30 gives (30, 0, 0) and (0, 0, 30), a darker
					// exposure.
					g.FillRectangle(blue, redWidth, 0, width - redWidth, height);
				}
				picture.Save(path, ImageFormat.Jpeg);
			}
			return path;
		}

		private static void Choose(MainForm form, string item)
		{
			// Matching uses the exact text with its ampersand, and First throws when no item
			// matches.
			form.TopMenu("&Process").DropDownItems.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick();
		}

		private static IEnumerable<Control> All(Control parent)
		{
			// Depth first, each control before its own children, which fixes which match Find
			// returns first.
			return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
		}

		private static T Find<T>(Control parent, string text = null) where T : Control
		{
			// A null text accepts any control of the type; when nothing matches the result is
			// null, which tests use to tell that a panel has closed.
			return All(parent).OfType<T>().FirstOrDefault(c => text == null || c.Text == text);
		}

		private static void WaitFor(Func<bool> done)
		{
			// After 60 seconds the assertion fails the test instead of letting it hang.
			DateTime end = DateTime.Now.AddSeconds(60);
			while (!done())
			{
				Assert.True(DateTime.Now < end, "timed out");
				// DoEvents lets the form handle queued messages and repaint while the test thread
				// waits; the short sleep keeps the loop from spinning.
				Application.DoEvents();
				Thread.Sleep(5);
			}
		}

		/// <summary>Does the action, pressing the accept button of the dialogs it opens; their texts are returned.</summary>
		private static List<string> AcceptDialogs(Action action)
		{
			List<string> texts = new List<string>();
			EventHandler accept = delegate
			{
				// Idle is raised by the modal dialog's own message loop, so this runs while action
				// is still blocked inside it.
				Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
				if (dialog == null) return;
				FieldInfo message = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
				// Message boxes keep their text in the private msgbox_text field; other dialogs
				// are recorded by their caption.
				texts.Add(message != null ? (string)message.GetValue(dialog) : dialog.Text);
				if (dialog.AcceptButton != null) dialog.AcceptButton.PerformClick();
				else dialog.Close();
			};
			Application.Idle += accept;
			try
			{
				action();
			}
			finally
			{
				// Removing the handler in finally keeps later dialogs, in this or other tests,
				// from being answered.
				Application.Idle -= accept;
			}
			return texts;
		}

		/// <summary>What the list of presets reads.</summary>
		private static string Shown(PresetControl presets)
		{
			// The private mnuMain item's text is the preset name shown, such as "Default" or
			// "Previous".
			return ((ToolStripItem)typeof(PresetControl).GetField("mnuMain", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(presets)).Text;
		}

		/// <summary>The names of the processing server's blocks.</summary>
		private static string[] ServerBlocks()
		{
			// Only the dictionary's keys are used, as block names; copying them into an array
			// gives a snapshot for later Except comparisons.
			IDictionary blocks = (IDictionary)typeof(ProcessingServerHandler).GetField("blocks", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ProcessingServerHandler.Instance);
			// The server's threads change the blocks under this lock.
			lock (blocks)
				return blocks.Keys.Cast<string>().ToArray();
		}

		private static ToolStripItem Item(ToolStripItemCollection items, string text)
		{
			foreach (ToolStripItem item in items)
				if (item.Text == text)
					return item;
			// The missing text becomes the exception message, naming the item the test looked for.
			throw new ArgumentException(text);
		}

		/// <summary>The items of a top menu, as they are when it is opened.</summary>
		private static ToolStripItemCollection OpenMenu(MainForm form, string text)
		{
			ToolStripMenuItem menu = (ToolStripMenuItem)Item(form.MainMenuStrip.Items, text);
			// Calling the protected OnDropDownShow runs the menu's opening handlers without
			// showing it, so item states follow the current image as they would for a user.
			typeof(ToolStripDropDownItem).GetMethod("OnDropDownShow", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(menu, new object[] { EventArgs.Empty });
			return menu.DropDownItems;
		}

		private static void Mouse(Control control, string method, Point at)
		{
			// Calls a protected handler such as OnMouseDown directly with a single left click at a
			// client point.
			typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0) });
		}

		private static Color Pixel(PhotoImage photo, int x, int y)
		{
			// The long cast keeps the offset from overflowing on large images; for x 145, y 65 and
			// three samples per pixel it is 65 * RowStride + 435, and the bytes are read in blue,
			// green, red order.
			long at = (long)y * photo.RowStride + x * photo.SamplesPerPixel;
			return Color.FromArgb(photo.ImageBuffer.GetByte(at + 2), photo.ImageBuffer.GetByte(at + 1), photo.ImageBuffer.GetByte(at));
		}

		[Fact]
		public void OpenedJpegIsShownInTheImageView()
		{
			// Left half red, right half blue.
			string path = Jpeg(64, 48, 32);
			using (MainForm form = new MainForm())
			{
				form.Show();
				// The same path twice gives two separate opened images to switch between.
				form.OpenImages(new[] { path, path });
				// Showing the other opened image keeps the first one usable.
				form.ShowImage(form.Images[1]);
				form.ShowImage(form.Images[0]);
				Assert.True(form.Images[1].HasBuffer);
				Application.DoEvents();

				Assert.NotNull(form.ImageView.Photo);
				Assert.Equal(path, form.ImageView.Photo.FileName);
				Assert.Equal(new Size(64, 48), form.ImageView.Photo.Size);

				// The view paints the picture: both of its colours, red left of blue.
				Rectangle bounds = form.ImageView.ClientRectangle;
				using (Bitmap shown = new Bitmap(bounds.Width, bounds.Height))
				{
					form.ImageView.DrawToBitmap(shown, bounds);
					int redX = -1, blueX = -1, row = -1;
					// Every second row is scanned, stopping at the first row with red followed by
					// blue.
					for (int y = 0; y < shown.Height && row < 0; y += 2)
						for (int x = 0; x < shown.Width; x++)
						{
							Color c = shown.GetPixel(x, y);
							if (redX < 0 && Near(c, Color.Red)) redX = x;
							if (redX >= 0 && Near(c, Color.Blue)) { blueX = x; row = y; break; }
						}
					Assert.True(row >= 0, "the view shows no red next to blue");
					// The red half is 32 image pixels, so a gap of 28 to 36 screen pixels means
					// the picture is shown near one to one.
					Assert.InRange(blueX - redX, 28, 36);
				}
			}
		}

		[Fact]
		public void CropIsOfferedForEightBitImagesOnly()
		{
			string jpeg = Jpeg(64, 48, 32), hdr = Path.ChangeExtension(jpeg, ".hdr");
			// WaitForExit makes sure the external converter has written the HDR file before it is
			// opened.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("convert-im6.q16hdri", jpeg + " " + hdr) { UseShellExecute = false }).WaitForExit();
			using (MainForm form = new MainForm())
			{
				form.Show();
				form.OpenImages(new[] { jpeg });
				Assert.True(Item(OpenMenu(form, "&Image"), "&Crop").Enabled);
				form.OpenImages(new[] { hdr });
				Assert.Equal(32, form.ImageView.Photo.BitsPerSample);
				Assert.False(Item(OpenMenu(form, "&Image"), "&Crop").Enabled);
			}
		}

		/// <summary>Opens the file in a main window of that client size and runs the check on it.</summary>
		private static void Opened(string path, Size size, Action<MainForm> check)
		{
			using (MainForm form = new MainForm())
			{
				// Setting the client size before Show lets the first layout use it.
				form.ClientSize = size;
				form.Show();
				form.OpenImages(new[] { path });
				Application.DoEvents();
				check(form);
			}
		}

		[Fact]
		public void ACornerDraggedWithARatioKeepsItAndApplyCropGivesThatRegion()
		{
			// Red up to x 250, blue right of it.
			Opened(Jpeg(400, 300, 250), new Size(800, 600), form =>
			{
				ScrollableDisplayableImageControl view = form.ImageView;
				// A zero-size rectangle maps one image pixel to its point in the view's client
				// area.
				Func<int, int, Point> screen = (x, y) => view.PixelRectToScreen(new Rectangle(x, y, 0, 0)).Location;
				Item(OpenMenu(form, "&Image"), "    Ratio &3:2").PerformClick();
				Item(OpenMenu(form, "&Image"), "&Crop").PerformClick();

				// A box 150 wide from (100, 100) is 100 high at 3:2.
				Mouse(view, "OnMouseDown", screen(100, 100));
				// At 3:2 the height follows the width: 150 wide gives 100 high, so the 180 here
				// does not decide the height.
				Mouse(view, "OnMouseMove", screen(250, 180));
				Mouse(view, "OnMouseUp", screen(250, 180));
				// Its bottom right corner dragged 30 down makes it 195 x 130.
				Mouse(view, "OnMouseMove", screen(250, 200));
				Mouse(view, "OnMouseDown", screen(250, 200));
				// Pulling the corner 30 down makes the height 130, and 3:2 then sets the width to
				// 195 whatever the x of 240.
				Mouse(view, "OnMouseMove", screen(240, 230));
				Mouse(view, "OnMouseUp", screen(240, 230));
				Item(OpenMenu(form, "&Image"), "&Apply Crop").PerformClick();

				PhotoImage cropped = form.ImageView.Photo;
				Assert.Equal(new Size(195, 130), cropped.Size);
				// Red ends at source x 250 and the crop starts at 100, so in the crop red ends at
				// 150: x 145 is red and x 155 blue.
				Assert.True(Near(Pixel(cropped, 145, 65), Color.Red));
				Assert.True(Near(Pixel(cropped, 155, 65), Color.Blue));
			});
		}

		[Fact]
		public void AnEnlargedWindowShowsTheImageInTheNewStrip()
		{
			// An all-red image far larger than the view, so part of it is hidden until the window
			// grows.
			Opened(Jpeg(2400, 1800, 2400), new Size(600, 400), form =>
			{
				form.ClientSize = new Size(1000, 700);
				Application.DoEvents();
				Rectangle bounds = form.ImageView.ClientRectangle;
				using (Bitmap shown = new Bitmap(bounds.Width, bounds.Height))
				{
					form.ImageView.DrawToBitmap(shown, bounds);
					// Inside the scroll bars, right of and below what the smaller window showed.
					Assert.True(Near(shown.GetPixel(bounds.Width - 40, bounds.Height - 40), Color.Red));
				}
			});
		}

		[Fact]
		public void MergesAndClosedPanelsGiveTheirMemoryBack()
		{
			// Three exposures of one scene at brightness 30, 110 and 200 give the merge a range to
			// work with.
			string[] paths = { Jpeg(240, 160, 120, 30), Jpeg(240, 160, 120, 110), Jpeg(240, 160, 120, 200) };
			using (MainForm form = new MainForm())
			{
				form.Show();
				string[] earlier = ServerBlocks();
				form.OpenImages(paths);
				// The blocks added by opening the three images alone, the baseline the last wait
				// compares against.
				int opened = ServerBlocks().Except(earlier).Count();
				Choose(form, "&Tone Mapping...");
				Find<Button>(form, "Close").PerformClick();
				HdrSettings settings = MainForm.ReadHdrSettings();
				settings.GhostingType = EGhostingType.DetectAndRemove;
				// Saving DetectAndRemove means the merge that follows runs with ghost removal.
				MainForm.SaveHdrSettings(settings);
				AcceptDialogs(delegate { Choose(form, "&Merge to HDR..."); });
				// A 32-bit image in the view shows the merge result has arrived.
				WaitFor(() => form.ImageView.Photo.BitsPerSample == 32);
				form.ShowImage(form.Images[0]);
				Choose(form, "Exposure &Fusion...");
				// Once the view shows an image not among those opened, the fusion result has
				// arrived.
				WaitFor(() => !form.Images.Contains(form.ImageView.Photo));
				Find<Button>(form, "Close").PerformClick();
				// Once the images are opened again, only they hold memory (of what the blocks held before).
				form.OpenImages(paths);
				// Waits until the new blocks number the same as opening alone produced, so the
				// merge, fusion and closed panels have given theirs back.
				WaitFor(() => ServerBlocks().Except(earlier).Count() == opened);
			}
		}

		[Fact]
		public void ToneMappingShowsTheProgressOfProcess()
		{
			using (MainForm form = new MainForm())
			{
				form.Show();
				form.OpenImages(new[] { Jpeg(240, 160, 120, 110) });
				Choose(form, "&Tone Mapping...");
				// The form's private status label, whose text changes are recorded below.
				Label status = (Label)typeof(MainForm).GetField("status", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
				List<string> texts = new List<string>();
				status.TextChanged += delegate { texts.Add(status.Text); };
				Find<Button>(form, "Process").PerformClick();
				// The Process button disappears once processing ends and the panel closes.
				WaitFor(() => Find<Button>(form, "Process") == null);
				Assert.Contains(texts, t => t.EndsWith("%"));
			}
		}

		[Fact]
		public void ThePresetDefaultReplacesSettingsOfA360Panorama()
		{
			using (MainForm form = new MainForm())
			{
				form.Show();
				form.OpenImages(new[] { Jpeg(240, 160, 120, 110) });
				Choose(form, "&Tone Mapping...");
				DetailsEnhancerControl sliders = Find<DetailsEnhancerControl>(form);
				PresetControl presets = Find<PresetControl>(form);
				// A copy lets the settings be changed before they are given back to the sliders.
				ToneMappingSettings panorama = (ToneMappingSettings)sliders.CurrentSettings.GetCopy();
				panorama.IsPano360 = true;
				panorama.Smoothing = panorama.Smoothing + 3;
				sliders.CurrentSettings = panorama;
				((ToolStripItem)typeof(PresetControl).GetField("mnuItmDefault", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(presets)).PerformClick();
				Application.DoEvents();
				// Default brings Smoothing back to its value before the +3 change.
				Assert.Equal(panorama.Smoothing - 3, sliders.CurrentSettings.Smoothing);
				Assert.Equal("Default", Shown(presets));
				Find<Button>(form, "Close").PerformClick();
			}
		}

		[Fact]
		public void FusionOfImagesOfDifferentSizesIsRefusedWithTheProgramsMessage()
		{
			using (MainForm form = new MainForm())
			{
				form.Show();
				// Images of 480 x 320 and 400 x 300, which cannot be fused together.
				form.OpenImages(new[] { Jpeg(480, 320, 240, 60), Jpeg(400, 300, 200, 180) });
				List<string> messages = AcceptDialogs(delegate { Choose(form, "Exposure &Fusion..."); });
				// Exactly one dialog must appear, and its text must contain the program's own
				// dimension error.
				Assert.Contains(LocalText.TextMsgErrDim, Assert.Single(messages));
			}
		}

		[Fact]
		public void PanelsOpenAgainWithTheSettingsOfTheLastProcess()
		{
			using (MainForm form = new MainForm())
			{
				form.Show();
				form.OpenImages(new[] { Jpeg(240, 160, 120, 60), Jpeg(240, 160, 120, 180) });
				Choose(form, "&Tone Mapping...");
				// The settings are copied, changed and assigned back, as in the panorama test.
				ToneMappingSettings settings = (ToneMappingSettings)Find<DetailsEnhancerControl>(form).CurrentSettings.GetCopy();
				settings.Strength = 55;
				Find<DetailsEnhancerControl>(form).CurrentSettings = settings;
				Find<Button>(form, "Process").PerformClick();
				WaitFor(() => Find<Button>(form, "Process") == null);
				Choose(form, "&Tone Mapping...");
				Application.DoEvents();
				Assert.Equal(55, Find<DetailsEnhancerControl>(form).CurrentSettings.Strength);
				Assert.Equal("Previous", Shown(Find<PresetControl>(form)));
				Find<Button>(form, "Close").PerformClick();

				Choose(form, "Exposure &Fusion...");
				// Choosing the Intensive method by its localised name brings up the sliders it
				// uses.
				Find<ComboBox>(form).SelectedItem = LocalText.GetMethodName(EBlendingType.Intensive);
				Find<IntensiveSlidersControl>(form).CurrentSettings.IntensiveStrength = 7.5f;
				Find<Button>(form, "Process").PerformClick();
				Find<Button>(form, "Close").PerformClick();
				Choose(form, "Exposure &Fusion...");
				Find<ComboBox>(form).SelectedItem = LocalText.GetMethodName(EBlendingType.Intensive);
				Application.DoEvents();
				// Reopened with the same method, the panel shows the strength of the last process.
				Assert.Equal(7.5f, Find<IntensiveSlidersControl>(form).CurrentSettings.IntensiveStrength);
				Assert.Equal("Previous", Shown(Find<PresetControl>(form)));
				Find<Button>(form, "Close").PerformClick();
			}
		}
	}
}
