/*
 * Tests for finishing a picture (colour saturation), cropping and undoing it, zooming, dragging
 * and drawing the image views, and unwrapping a mirror ball. Image builds an 8-bit picture in
 * memory from a colour function, and Pixel reads one back in the same blue, green, red byte order.
 * Run starts a processor on its own thread and waits for the callback that gives its final state.
 * Finisher wires a PostProcessor to change the picture in place. The view tests call the controls'
 * protected mouse handlers directly, through small subclasses, instead of moving a real mouse.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using AldeFen;
using AldeFen.Processing;
using AldeFen.Processing.Settings;
using GarroLio;
using Quarevel.Controls;
using Xunit;

namespace Quarevel.Tests.AldeFen
{
	/// <summary>
	/// xUnit runs the classes of one collection one after another; these tests share the static
	/// memory manager and registry settings.
	/// </summary>
	[Collection("Registry and memory")]
	public class FinishingTests
	{
		public FinishingTests()
		{
			// Runs before each test, as the program's start does, so that the allocations below
			// have a memory manager to use.
			MemoryManager.Initialize(RegistryAccess.UseMemoryManager, true);
		}

		/// <summary>An 8-bit RGB image whose pixel (x, y) is colour(x, y).</summary>
		private static PhotoImage Image(int width, int height, Func<int, int, Color> colour)
		{
			PhotoImage photo = new PhotoImage(width, height, 3, 8);
			// Rows lie RowStride bytes apart, so any padding after the width * 3 bytes of a row is
			// left unwritten.
			photo.ImageBuffer = MemoryManager.AllocOptimal((long)photo.RowStride * height, false);
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
				{
					Color c = colour(x, y);
					long at = (long)y * photo.RowStride + x * 3;
					// Blue is stored first, then green, then red; Pixel reads the bytes back in
					// that order.
					photo.ImageBuffer.SetByte(at, c.B);
					photo.ImageBuffer.SetByte(at + 1, c.G);
					photo.ImageBuffer.SetByte(at + 2, c.R);
				}
			return photo;
		}

		private static Color Pixel(PhotoImage photo, int x, int y)
		{
			long at = (long)y * photo.RowStride + x * photo.SamplesPerPixel;
			return Color.FromArgb(photo.ImageBuffer.GetByte(at + 2), photo.ImageBuffer.GetByte(at + 1), photo.ImageBuffer.GetByte(at));
		}

		private static float Saturation(Color c)
		{
			return c.GetSaturation();
		}

		/// <summary>Runs the processor on its thread, as the main window does, and waits for its callback.</summary>
		private static EProcessDoneState Run(PhotoProcessor processor)
		{
			EProcessDoneState done = EProcessDoneState.EXCEPTION;
			using (ManualResetEvent finished = new ManualResetEvent(false))
			{
				processor.StartProcess(delegate(IProcess process, EProcessDoneState state)
				{
					done = state;
					finished.Set();
				});
				// A processor that never reports fails the test after 20 seconds instead of
				// hanging it.
				Assert.True(finished.WaitOne(20000));
			}
			// Stays EXCEPTION only if the callback never ran, and the Assert above has already
			// failed in that case.
			return done;
		}

		private static PostProcessor Finisher(PhotoImage photo, PostProcessSettings settings)
		{
			PostProcessor processor = new PostProcessor();
			processor.CurrentSettings = settings;
			processor.InputPhoto = photo;
			// The picture must outlive the processor because the test reads its pixels afterwards;
			// it already has its pixels and no file to load them from.
			processor.DisposeInput = false;
			processor.LoadImagesRequired = false;
			return processor;
		}

		[Fact]
		public void FinishingTouchWithMoreBlueSaturationRaisesTheSaturationOfBluesOnly()
		{
			// The blue's saturation is about 0.24 (brightest 160/255, dimmest 100/255, lightness
			// just over one half), so the check below needs more than 0.34.
			Color blue = Color.FromArgb(100, 110, 160), red = Color.FromArgb(160, 100, 100);
			PhotoImage photo = Image(64, 48, (x, y) => x < 32 ? blue : red);
			PostProcessSettings settings = new PostProcessSettings();
			settings.SetDefault();
			settings.Blue = 80;

			using (PostProcessor processor = Finisher(photo, settings))
				Assert.Equal(EProcessDoneState.COMPLETED, Run(processor));

			Assert.True(Saturation(Pixel(photo, 5, 5)) > Saturation(blue) + 0.1f);
			// The hues are compared rounded to whole degrees, so only the saturation may change.
			Assert.Equal(blue.GetHue(), Pixel(photo, 5, 5).GetHue(), 0);
			// The red half must come back unchanged, byte for byte.
			Assert.Equal(red, Pixel(photo, 50, 40));
		}

		/// <summary>A view whose mouse can be driven.</summary>
		private class View : DisplayableImageControl
		{
			public int Paints;

			protected override void OnPaint(PaintEventArgs e)
			{
				Paints++;
				base.OnPaint(e);
			}

			public void Drag(int fromX, int fromY, int toX, int toY)
			{
				// A press, one move and a release make a single drag.
				OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, fromX, fromY, 0));
				OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, toX, toY, 0));
				OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, toX, toY, 0));
			}
		}

		private static Color Pattern(int x, int y)
		{
			// The & 255 keeps each channel in byte range; on the 640-pixel image x = 100 gives 300
			// & 255 = 44.
			return Color.FromArgb(x * 3 & 255, y * 5 & 255, (x + y) * 2 & 255);
		}

		[Fact]
		public void CropGivesTheRectanglesPixelsAndUndoGivesTheImageBack()
		{
			using (View view = new View())
			{
				PhotoImage photo = Image(64, 48, Pattern);
				byte[] original = photo.ImageBuffer.GetByteArray();
				view.SetPhotoImage(photo);
				CropController crop = new CropController(view);
				crop.StartCropMode();
				// From (20, 20) to (50, 40) spans 30 by 20 pixels, the rectangle checked after the
				// crop.
				view.Drag(20, 20, 50, 40);
				Assert.True(crop.CanCrop);

				crop.DoCrop(photo, true);

				Assert.Equal(new Rectangle(20, 20, 30, 20), crop.CropRectangle);
				Assert.Equal(new Size(30, 20), new Size(photo.Width, photo.Height));
				for (int y = 0; y < 20; y++)
					for (int x = 0; x < 30; x++)
						Assert.Equal(Pattern(20 + x, 20 + y), Pixel(photo, x, y));

				crop.UndoCrop();
				Assert.Equal(new Size(64, 48), new Size(view.Photo.Width, view.Photo.Height));
				// Undo gives back the whole original buffer, and afterwards no further undo is
				// offered.
				Assert.Equal(original, view.Photo.ImageBuffer.GetByteArray());
				Assert.False(crop.UndoPossible);
			}
		}

		[Fact]
		public void CropOutsideTheImageOrWithoutRectangleDoesNothingTheCodeDoesNotAllow()
		{
			using (View view = new View())
			{
				PhotoImage photo = Image(64, 48, Pattern);
				byte[] original = photo.ImageBuffer.GetByteArray();
				view.SetPhotoImage(photo);
				CropController crop = new CropController(view);
				crop.StartCropMode();

				// No rectangle: nothing cropped.
				crop.DoCrop(photo, true);
				Assert.Equal(original, photo.ImageBuffer.GetByteArray());

				// A box held to a tall ratio that would pass the bottom is not taken.
				crop.SetRatio(1.5f);
				// At a ratio of 1.5 a box 30 pixels wide is 45 pixels tall and, starting at y 20,
				// would end at 65, past the image's 48 rows.
				view.Drag(20, 20, 50, 30);
				Assert.False(crop.CanCrop);
				crop.DoCrop(photo, true);
				Assert.Equal(new Size(64, 48), new Size(photo.Width, photo.Height));

				// A rectangle outside the image is refused and the image kept.
				Assert.Throws<ArgumentOutOfRangeException>(() => crop.CropImage(photo, new Rectangle(40, 30, 40, 30)));
				Assert.Equal(new Size(64, 48), new Size(photo.Width, photo.Height));
				Assert.Equal(original, photo.ImageBuffer.GetByteArray());

				// A drag past the top-left corner stops at the image's edge.
				crop.SetRatio(1);
				view.Drag(50, 40, -30, -30);
				crop.DoCrop(photo, true);
				Assert.Equal(new Rectangle(0, 0, 50, 40), crop.CropRectangle);
				// The crop starts at the origin, so every kept pixel keeps its coordinates.
				Assert.Equal(Pattern(49, 39), Pixel(photo, 49, 39));
			}
		}

		[Fact]
		public void CropOfAnHdrImageKeepsTheRectanglesPixels()
		{
			using (View view = new View())
			{
				PhotoImage photo = new PhotoImage(64, 48, 3, 32, EImageFormatType.Hdr, EPhotoImageType.Hdr);
				// The test counts 4 bytes per pixel and rows of 64 * 4 = 256 bytes with no
				// padding; byte i holds i * 7 modulo 256, so each byte shows where it came from.
				photo.ImageBuffer = MemoryManager.AllocOptimal(64 * 48 * 4, false);
				for (int i = 0; i < 64 * 48 * 4; i++)
					photo.ImageBuffer.SetByte(i, (byte)(i * 7));
				CropController crop = new CropController(view);

				crop.CropImage(photo, new Rectangle(20, 10, 30, 20));

				Assert.Equal(new Size(30, 20), new Size(photo.Width, photo.Height));
				for (int y = 0; y < 20; y++)
					for (int x = 0; x < 30 * 4; x++)
						Assert.Equal((byte)(((10 + y) * 64 * 4 + 20 * 4 + x) * 7), photo.ImageBuffer.GetByte(y * 30 * 4 + x));
			}
		}

		/// <summary>A scrollable view whose mouse can be driven.</summary>
		private class ScrollView : ScrollableDisplayableImageControl
		{
			public void Press(int x, int y)
			{
				OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
			}

			public void Move(int x, int y)
			{
				OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, x, y, 0));
			}
		}

		[Fact]
		public void ZoomToMultipliesTheZoomAndDragMovesTheImageByTheMouse()
		{
			using (Form form = new Form())
			using (ScrollView view = new ScrollView())
			{
				form.ClientSize = new Size(200, 150);
				view.Dock = DockStyle.Fill;
				view.AllowDragging = true;
				form.Controls.Add(view);
				// Showing the form gives the view its size and window handle; DoEvents lets the
				// pending layout and painting happen.
				form.Show();
				view.SetPhotoImage(Image(640, 480, Pattern));
				Application.DoEvents();

				view.ZoomTo(0.5f);
				Assert.Equal(0.5f, view.ZoomFactor);
				// Zooms multiply, so 0.5 times 2 gives 1.
				view.ZoomTo(2f);
				Assert.Equal(1f, view.ZoomFactor);

				Point start = view.ViewPort.Location;
				view.Press(100, 100);
				view.Move(90, 60);
				view.Move(80, 40);
				// The mouse moves 20 left and 60 up in all, and the viewport moves the other way
				// by the same amounts.
				Assert.Equal(new Point(start.X + 20, start.Y + 60), view.ViewPort.Location);
			}
		}

		[Fact]
		public void ANewPositionAtTheSameZoomIsDrawn()
		{
			using (Form form = new Form())
			using (View view = new View())
			{
				form.ClientSize = new Size(160, 100);
				view.Dock = DockStyle.Fill;
				view.DrawingMode = DisplayableImageControl.EDrawingMode.DrawDIB;
				form.Controls.Add(view);
				form.Show();
				view.SetPhotoImage(Image(240, 140, Pattern));
				view.SetZoomAndImagePosition(1f, 0, 0);
				Application.DoEvents();
				// Counts the paints done so far, so only those after the change are compared.
				int paints = view.Paints;

				// Only the position changes and the zoom stays the same; the view must still
				// repaint.
				view.SetZoomAndImagePosition(1f, 40, 20);
				Application.DoEvents();

				Assert.True(view.Paints > paints);
			}
		}

		[Fact]
		public void ABorderedViewDrawingThroughDibFramesAnImageThatFillsIt()
		{
			using (Form form = new Form())
			using (View view = new View())
			{
				form.ClientSize = new Size(200, 150);
				view.Dock = DockStyle.Fill;
				view.HasBorder = true;
				view.BorderColor = Color.Red;
				form.Controls.Add(view);
				form.Show();
				view.SetPhotoImage(Image(640, 480, Pattern));
				view.DrawingMode = DisplayableImageControl.EDrawingMode.DrawDIB;
				Application.DoEvents();

				using (Bitmap shot = new Bitmap(view.Width, view.Height))
				{
					view.DrawToBitmap(shot, new Rectangle(Point.Empty, shot.Size));
					// At x 0 and half the 150-pixel height, the view's left edge must show the
					// border colour even though the image covers the whole view.
					Assert.Equal(Color.Red.ToArgb(), shot.GetPixel(0, 75).ToArgb());
				}
			}
		}

		[Fact]
		public void UnwrappedBallIsTwiceAsWideWithItsCentreAndTopWhereTheMappingPutsThem()
		{
			Color centre = Color.FromArgb(200, 40, 10), top = Color.FromArgb(10, 220, 30);
			// The centre block covers 20 to 28 around the middle pixel 24, and the top block
			// covers rows 2 to 11; everything else is a gradient.
			PhotoImage photo = Image(48, 48, (x, y) =>
				x >= 20 && x <= 28 && y >= 20 && y <= 28 ? centre :
				x >= 19 && x <= 29 && y >= 2 && y <= 11 ? top : Color.FromArgb(x * 4, 60, y * 4));
			using (MirrorBallUnwrapper unwrapper = new MirrorBallUnwrapper(EInterpolationMethod.Linear))
			{
				unwrapper.InputPhoto = photo;
				unwrapper.DisposeInput = false;
				Assert.Equal(EProcessDoneState.COMPLETED, Run(unwrapper));
			}
			// The unwrapped picture is twice as wide as the 48-pixel ball and just as tall.
			Assert.Equal(new Size(96, 48), new Size(photo.Width, photo.Height));
			// Longitude 0, latitude 0 looks back at the camera: the ball's centre.
			Assert.Equal(centre, Pixel(photo, 48, 24));
			// Straight up is seen halfway between the ball's centre and its top.
			Assert.Equal(top, Pixel(photo, 48, 0));
		}
	}
}
