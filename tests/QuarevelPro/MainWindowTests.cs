using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using GarroLio;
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

		[Fact]
		public void OpenedJpegIsShownInTheImageView()
		{
			MemoryManager.Initialize(RegistryAccess.UseMemoryManager, true);
			string path = Path.Combine(Path.GetTempPath(), "main_window_" + Guid.NewGuid().ToString("N") + ".jpg");
			// Left half red, right half blue.
			using (Bitmap picture = new Bitmap(64, 48, PixelFormat.Format24bppRgb))
			{
				using (Graphics g = Graphics.FromImage(picture))
				{
					g.FillRectangle(Brushes.Red, 0, 0, 32, 48);
					g.FillRectangle(Brushes.Blue, 32, 0, 32, 48);
				}
				picture.Save(path, ImageFormat.Jpeg);
			}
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
	}
}
