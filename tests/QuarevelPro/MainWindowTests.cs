using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using AldeFen;
using GarroLio;
using Quarevel.Controls;
using QuarevelPro;
using Xunit;

namespace Quarevel.Tests.MainWindow
{
	[Collection("Registry and memory")]
	public class MainWindowTests
	{
		private static bool Near(Color c, Color expected)
		{
			return Math.Abs(c.R - expected.R) + Math.Abs(c.G - expected.G) + Math.Abs(c.B - expected.B) < 60;
		}

		public MainWindowTests()
		{
			MemoryManager.Initialize(RegistryAccess.UseMemoryManager, true);
		}

		/// <summary>A JPEG file of that size, left part red up to redWidth, the rest blue.</summary>
		private static string Jpeg(int width, int height, int redWidth)
		{
			string path = Path.Combine(Path.GetTempPath(), "main_window_" + Guid.NewGuid().ToString("N") + ".jpg");
			using (Bitmap picture = new Bitmap(width, height, PixelFormat.Format24bppRgb))
			{
				using (Graphics g = Graphics.FromImage(picture))
				{
					g.FillRectangle(Brushes.Red, 0, 0, redWidth, height);
					g.FillRectangle(Brushes.Blue, redWidth, 0, width - redWidth, height);
				}
				picture.Save(path, ImageFormat.Jpeg);
			}
			return path;
		}

		private static ToolStripItem Item(ToolStripItemCollection items, string text)
		{
			foreach (ToolStripItem item in items)
				if (item.Text == text)
					return item;
			throw new ArgumentException(text);
		}

		/// <summary>The items of a top menu, as they are when it is opened.</summary>
		private static ToolStripItemCollection OpenMenu(MainForm form, string text)
		{
			ToolStripMenuItem menu = (ToolStripMenuItem)Item(form.MainMenuStrip.Items, text);
			typeof(ToolStripDropDownItem).GetMethod("OnDropDownShow", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(menu, new object[] { EventArgs.Empty });
			return menu.DropDownItems;
		}

		private static void Mouse(Control control, string method, Point at)
		{
			typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0) });
		}

		private static Color Pixel(PhotoImage photo, int x, int y)
		{
			long at = (long)y * photo.RowStride + x * photo.SamplesPerPixel;
			return Color.FromArgb(photo.ImageBuffer.GetByte(at + 2), photo.ImageBuffer.GetByte(at + 1), photo.ImageBuffer.GetByte(at));
		}

		[Fact]
		public void OpenedJpegIsShownInTheImageView()
		{
			// Left half red, right half blue.
			string path = Jpeg(64, 48, 32);
			try
			{
				using (MainForm form = new MainForm())
				{
					form.Show();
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
						for (int y = 0; y < shown.Height && row < 0; y += 2)
							for (int x = 0; x < shown.Width; x++)
							{
								Color c = shown.GetPixel(x, y);
								if (redX < 0 && Near(c, Color.Red)) redX = x;
								if (redX >= 0 && Near(c, Color.Blue)) { blueX = x; row = y; break; }
							}
						Assert.True(row >= 0, "the view shows no red next to blue");
						Assert.InRange(blueX - redX, 28, 36);
					}
				}
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void CropIsOfferedForEightBitImagesOnly()
		{
			string jpeg = Jpeg(64, 48, 32), hdr = Path.ChangeExtension(jpeg, ".hdr");
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("convert-im6.q16hdri", jpeg + " " + hdr) { UseShellExecute = false }).WaitForExit();
			try
			{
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
			finally
			{
				File.Delete(jpeg);
				File.Delete(hdr);
			}
		}

		/// <summary>Opens the file in a main window of that client size, runs the check on it, then deletes the file.</summary>
		private static void Opened(string path, Size size, Action<MainForm> check)
		{
			try
			{
				using (MainForm form = new MainForm())
				{
					form.ClientSize = size;
					form.Show();
					form.OpenImages(new[] { path });
					Application.DoEvents();
					check(form);
				}
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void ACornerDraggedWithARatioKeepsItAndApplyCropGivesThatRegion()
		{
			// Red up to x 250, blue right of it.
			Opened(Jpeg(400, 300, 250), new Size(800, 600), form =>
			{
				ScrollableDisplayableImageControl view = form.ImageView;
				Func<int, int, Point> screen = (x, y) => view.PixelRectToScreen(new Rectangle(x, y, 0, 0)).Location;
				Item(OpenMenu(form, "&Image"), "    Ratio &3:2").PerformClick();
				Item(OpenMenu(form, "&Image"), "&Crop").PerformClick();

				// A box 150 wide from (100, 100) is 100 high at 3:2.
				Mouse(view, "OnMouseDown", screen(100, 100));
				Mouse(view, "OnMouseMove", screen(250, 180));
				Mouse(view, "OnMouseUp", screen(250, 180));
				// Its bottom right corner dragged 30 down makes it 195 x 130.
				Mouse(view, "OnMouseMove", screen(250, 200));
				Mouse(view, "OnMouseDown", screen(250, 200));
				Mouse(view, "OnMouseMove", screen(240, 230));
				Mouse(view, "OnMouseUp", screen(240, 230));
				Item(OpenMenu(form, "&Image"), "&Apply Crop").PerformClick();

				PhotoImage cropped = form.ImageView.Photo;
				Assert.Equal(new Size(195, 130), cropped.Size);
				Assert.True(Near(Pixel(cropped, 145, 65), Color.Red));
				Assert.True(Near(Pixel(cropped, 155, 65), Color.Blue));
			});
		}

		[Fact]
		public void AnEnlargedWindowShowsTheImageInTheNewStrip()
		{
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
	}
}
