/*
 * Windows Forms tests for the custom controls. Every public control with a parameterless
 * constructor is created and painted on a form; sliders, buttons and other controls are then
 * driven through their protected input handlers. Those handlers are called by reflection through
 * Raise, so each event runs synchronously on the test thread, with no real input or message loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AldeFen.Processing.Settings;
using GarroLio;
using Quarevel.Controls;
using Quarevel.Controls.Blending;
using Xunit;

namespace Quarevel.Tests.Controls
{
	public class ControlsTests
	{
		/// <summary>
		/// Looks up a protected Control handler such as OnKeyDown by name and invokes it with the
		/// given arguments.
		/// </summary>
		private static void Raise(Control control, string method, EventArgs args)
		{
			typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { args });
		}

		[Fact]
		public void EveryControlOpensAndPaintsOnAForm()
		{
			IEnumerable<Type> types = typeof(KButton).Assembly.GetTypes().Where(t => t.IsPublic && !t.IsAbstract
				&& typeof(Control).IsAssignableFrom(t) && !typeof(Form).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null);
			// More than 20 types are required, so an empty search can't pass.
			Assert.True(types.Count() > 20);
			using (Form form = new KForm())
			{
				form.Size = new Size(800, 600);
				form.Show();
				foreach (Type type in types)
				{
					Control control = (Control)Activator.CreateInstance(type);
					form.Controls.Add(control);
					// Lets the form process pending messages before the control is painted.
					Application.DoEvents();
					// Bitmap needs a positive size, so zero-sized controls are drawn into a 1 x 1
					// bitmap.
					using (Bitmap bitmap = new Bitmap(Math.Max(1, control.Width), Math.Max(1, control.Height)))
						control.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
				}
			}
		}

		[Fact]
		public void KeyboardMovesTheSliderAndReportsTheValueOnRelease()
		{
			KSlider slider = new KSlider();
			slider.MinValue = 0;
			slider.MaxValue = 1;
			slider.SmallValue = 0.1f;
			slider.BigValue = 0.5f;
			slider.CurrentValue = 0.9f;
			List<float> reported = new List<float>();
			slider.SliderValueChanged += (sender, e) => reported.Add(slider.CurrentValue);

			// Shift selects the big step of 0.5, and nothing is reported while the key is held
			// down.
			Raise(slider, "OnKeyDown", new KeyEventArgs(Keys.Right | Keys.Shift));
			Assert.Empty(reported);
			Raise(slider, "OnKeyUp", new KeyEventArgs(Keys.Right));
			// The step is cut to what is left below the maximum.
			Assert.Equal(new[] { 1f }, reported);
			// At the maximum another step changes nothing, so no second value is reported.
			Raise(slider, "OnKeyDown", new KeyEventArgs(Keys.Right));
			Raise(slider, "OnKeyUp", new KeyEventArgs(Keys.Right));
			Assert.Single(reported);
		}

		[Fact]
		public void DraggingTheSliderCursorToTheEndReportsTheMaximumOnRelease()
		{
			SliderControl slider = new SliderControl();
			slider.Width = 300;
			slider.MinValue = -10;
			slider.MaxValue = 10;
			slider.SmallValue = 1;
			slider.CurrentValue = 0;
			slider.InitSlider();
			List<float> reported = new List<float>();
			slider.SliderValueChanged += (sender, e) => reported.Add(e.SliderValue);

			// The cursor of the middle value is in the middle of the widened slider.
			int y = slider.Height - 5;
			Raise(slider, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 150, y, 0));
			// x 400 is past the 300 px slider, so the value is held at MaxValue; it is reported
			// only once, on release.
			Raise(slider, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 400, y, 0));
			Raise(slider, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 400, y, 0));

			Assert.Equal(new[] { 10f }, reported);
			// The slider must still paint after the drag.
			using (Bitmap bitmap = new Bitmap(slider.Width, slider.Height))
				slider.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
		}

		[Fact]
		public void ClickingTheSliderTrailsMovesToTheNearestStep()
		{
			// Range 0..1 in steps of 0.01 with the value at 0.4: the cursor covers x 73 to 86.
			KSlider slider = new KSlider();
			slider.InitSlider();

			Raise(slider, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 56, 5, 0));
			Raise(slider, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 56, 5, 0));
			Assert.Equal(0.27, slider.CurrentValue, 4);

			slider.InitSlider();
			Raise(slider, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 150, 5, 0));
			Raise(slider, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 150, 5, 0));
			Assert.Equal(0.77, slider.CurrentValue, 4);
		}

		[Fact]
		public void TheWheelWithShiftHeldMovesTheSliderByTheBigStep()
		{
			KSlider slider = new KSlider();
			slider.CurrentValue = 0.4f;

			// The Shift key goes down first, so the wheel notch that follows counts as a Shift
			// move.
			Raise(slider, "OnKeyDown", new KeyEventArgs(Keys.ShiftKey | Keys.Shift));
			Raise(slider, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 50, 5, SystemInformation.MouseWheelScrollDelta));
			// As with Shift and an arrow key, the step is BigValue (0.1), not SmallValue (0.01).
			Assert.Equal(0.5, slider.CurrentValue, 4);
		}

		[Fact]
		public void ThePointerEnteringTheSliderRaisesMouseEnter()
		{
			KSlider slider = new KSlider();
			List<string> raised = new List<string>();
			slider.MouseEnter += (sender, e) => raised.Add("enter");
			slider.MouseHover += (sender, e) => raised.Add("hover");

			Raise(slider, "OnMouseEnter", EventArgs.Empty);
			// Only MouseEnter is raised; MouseHover must not fire on entry.
			Assert.Equal(new[] { "enter" }, raised);
		}

		[Fact]
		public void PushingAButtonOfAGroupReleasesTheOthers()
		{
			Panel group = new Panel();
			KButton first = new KButton(ECustomControlType.ePushButton) { IsPushButton = true };
			KButton second = new KButton(ECustomControlType.ePushButton) { IsPushButton = true };
			group.Controls.Add(first);
			group.Controls.Add(second);
			object pushed = null;
			second.ButtonPushed += sender => pushed = sender;

			// Both buttons share the panel. Selecting the second must release the first and raise
			// ButtonPushed with the second as its sender.
			first.IsSelectePushButton = true;
			second.IsSelectePushButton = true;

			Assert.Same(second, pushed);
			Assert.False(first.IsSelectePushButton);
			Assert.True(second.IsSelectePushButton);
		}

		[Fact]
		public void DisclosureExpandsAndCollapsesToItsSizes()
		{
			DisclosureControl disclosure = new DisclosureControl();
			disclosure.Size = new Size(240, 120);
			// The height at 240 x 120 is taken as one state. Toggling twice must return to it and
			// raise ExpandedChanged on each toggle, with opposite values.
			int expandedHeight = disclosure.Height;
			List<bool> changes = new List<bool>();
			disclosure.ExpandedChanged += (sender, e) => changes.Add(disclosure.Expanded);

			disclosure.Expanded = !disclosure.Expanded;
			int otherHeight = disclosure.Height;
			disclosure.Expanded = !disclosure.Expanded;

			Assert.NotEqual(expandedHeight, otherHeight);
			Assert.Equal(expandedHeight, disclosure.Height);
			Assert.Equal(2, changes.Count);
			Assert.NotEqual(changes[0], changes[1]);
		}

		[Fact]
		public void AThumbnailEntryShowsItsResolutionWhole()
		{
			string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "entry_" + Guid.NewGuid().ToString("N") + ".jpg");
			// Makes a 4000 x 3000 gray JPEG with an external ImageMagick command; the finally
			// block deletes it.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("convert-im6.q16hdri", "-size 4000x3000 xc:gray " + path) { UseShellExecute = false }).WaitForExit();
			try
			{
				ImagePreviewUserControl entry = new ImagePreviewUserControl(true);
				entry.LoadImage(path);
				Label resolution = entry.Controls.OfType<Label>().Single(l => l.Text.StartsWith("Resolution"));
				Assert.Equal("Resolution: 4000 x 3000", resolution.Text);
				// The measured text must fit both in the label and inside the entry's right edge,
				// so no part of the resolution is cut off.
				Assert.InRange(TextRenderer.MeasureText(resolution.Text, resolution.Font).Width, 0, Math.Min(resolution.Width, entry.Width - resolution.Left));
			}
			finally
			{
				System.IO.File.Delete(path);
			}
		}

		[Fact]
		public void AHelpLabelTooLowForAnyTipStillShowsIt()
		{
			using (Form form = new Form())
			{
				Button button = new Button();
				// The help label is only 1 px tall; hovering over the button must still copy the
				// button's tooltip into it.
				HelpLabel help = new HelpLabel { Bounds = new Rectangle(0, 40, 200, 1) };
				form.Controls.Add(button);
				form.Controls.Add(help);
				ToolTip tips = new ToolTip();
				tips.SetToolTip(button, "Stores the key and checks which licence it is.");
				help.SetHelpHandlers(form, tips);
				form.Show();

				Raise(button, "OnMouseHover", EventArgs.Empty);

				Assert.Equal("Stores the key and checks which licence it is.", help.Text);
			}
		}

		[Fact]
		public void FocusMovingIntoTheFormKeepsItsTitleBarEnabled()
		{
			using (KForm form = new KForm())
			{
				TextBox box = new TextBox();
				form.Controls.Add(box);
				form.Show();
				form.Focus();
				// Focus moves from the form to a text box inside it; the title bar must stay
				// enabled.
				box.Focus();
				Application.DoEvents();
				Assert.True(form.Controls.OfType<TitleBar>().Single().Enabled);
			}
		}

		[Fact]
		public void RealisticSlidersStartAtTheStickySettings()
		{
			BlendingSettings sticky = new BlendingSettings(EBlendingType.Realistic, BlendingSettings.ESettingsType.Default);
			sticky.RealisticStrength = 4.5f;
			// The saved sticky file is deleted in finally, so the 4.5 strength doesn't carry over
			// to later runs.
			sticky.SaveSticky();
			try
			{
				RealisticSlidersControl sliders = new RealisticSlidersControl(true);
				Assert.Equal(4.5f, sliders.Strength);
				Assert.Equal(4.5f, sliders.CurrentSettings.RealisticStrength);
			}
			finally
			{
				System.IO.File.Delete(sticky.StickyFileName);
			}
		}
	}
}
