/*
 * Tests for the ControlImages helpers: making a label fit a longer text, tiling a pattern, and
 * cutting a skin into slices that are joined back for a given control size.
 */
using System.Drawing;
using System.Windows.Forms;
using Quarevel.Controls;
using Xunit;

namespace Quarevel.Tests.Controls
{
	public class ControlImagesTests
	{
		[Fact]
		public void ALongerTextWidensTheControlAlsoWhenItMovesRight()
		{
			using (Label label = new Label())
			{
				label.Text = "Go";
				label.Bounds = new Rectangle(100, 10, 50, 20);

				ControlImages.LocalizeControlAndAdjustLocation(label, "Go on to the next step", true);

				Assert.True(label.Width > 50);
			}
		}

		[Fact]
		public void TheLastPartialTileIsCutNotStretched()
		{
			using (Bitmap pattern = new Bitmap(8, 8))
			{
				for (int x = 0; x < 8; x++)
					for (int y = 0; y < 8; y++)
						pattern.SetPixel(x, y, Color.FromArgb(255, x * 30, y * 30, 0));

				// The corner tile at (16, 16) is the pattern's top-left 4×4.
				using (Bitmap tiled = ControlImages.TilePattern(pattern, new Size(20, 20)))
				{
					// 20 = 8 + 8 + 4, so the last column and row of tiles start at 16 and are only
					// 4 px wide; they must repeat the pattern's first pixels, not a stretched
					// copy.
					for (int x = 16; x < 20; x++)
						for (int y = 16; y < 20; y++)
							Assert.Equal(pattern.GetPixel(x - 16, y - 16), tiled.GetPixel(x, y));
				}
			}
		}

		[Fact]
		public void AControlShorterThanItsSlicesShowsItsBottomRow()
		{
			// Red above, blue in the bottom 8 px margin.
			Bitmap skin = new Bitmap(24, 24);
			using (Graphics g = Graphics.FromImage(skin))
			{
				g.Clear(Color.Red);
				g.FillRectangle(Brushes.Blue, 0, 16, 24, 8);
			}
			// With an 8 px margin, the 12 px tall control is shorter than its top and bottom
			// slices together (16 px), yet its last row must still come from the skin's blue
			// bottom.
			Bitmap[] slices = ControlImages.SliceImage(skin, 8);

			Bitmap joined = ControlImages.BuildJoinedControl(slices, new Size(40, 12), false);

			Assert.Equal(Color.Blue.ToArgb(), joined.GetPixel(20, 11).ToArgb());
		}

		[Fact]
		public void SlicingWithAnotherMarginOrOrientationCutsAnew()
		{
			// A 16×16 skin of 8×8 cells: frame 1 is the bottom-left cell down the strip and the
			// top-right cell across it.
			Bitmap skin = new Bitmap(16, 16);
			using (Graphics g = Graphics.FromImage(skin))
			{
				g.FillRectangle(Brushes.Red, 8, 0, 8, 8);
				g.FillRectangle(Brushes.Blue, 0, 8, 8, 8);
			}

			Assert.Equal(2, ControlImages.SliceImage(skin, true, 1, new Size(8, 8), 2)[0].Width);
			// Only the last argument changes between these two calls, yet the slice width follows
			// it, so an earlier cut isn't reused.
			Assert.Equal(3, ControlImages.SliceImage(skin, true, 1, new Size(8, 8), 3)[0].Width);
			Assert.Equal(Color.Red.ToArgb(), ControlImages.SliceImage(skin, false, 1, new Size(8, 8), 3)[4].GetPixel(1, 1).ToArgb());
		}
	}
}
