/*
 * Tests that tone mapping and blending settings survive a save to an XMP file and a load back, and
 * that the method stored in a file can be read from it. They also cover how the undo and redo
 * history list behaves, and which exception code is raised for a missing, foreign or mismatched
 * file. Each test writes to its own random temp path from TempXmp, so runs never share a file.
 */
using System.IO;
using AldeFen.Processing.Settings;
using GarroLio;
using GarroLio.Exceptions;
using Xunit;

namespace Quarevel.Tests.Settings
{
	public class SettingsTests
	{
		/// <summary>
		/// Only builds a random path under the temp folder; the file does not exist until something
		/// saves to it.
		/// </summary>
		private static string TempXmp()
		{
			return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xmp");
		}

		[Fact]
		public void ToneMappingSettingsSavedChangedAndLoadedBackAreEqual()
		{
			string file = TempXmp();
			ToneMappingSettings saved = new ToneMappingSettings(EToneMappingMethod.Details);
			saved.SetDefault();
			saved.Strength = 0.75f;
			saved.Gamma = 1.5f;
			saved.SaveXmpParams(file);

			ToneMappingSettings loaded = new ToneMappingSettings(EToneMappingMethod.Details);
			loaded.SetDefault();
			// A value different from the saved 0.75 is set before loading, so the check below
			// proves Strength came from the file and not from the defaults.
			loaded.Strength = 0.1f;
			loaded.LoadXmpParams(file);

			Assert.Equal(saved, loaded);
			Assert.Equal(0.75f, loaded.Strength);
			Assert.Equal((int)EToneMappingMethod.Details, XmpSettings.DetermineXmpFileMethod(file));
		}

		[Fact]
		public void BlendingSettingsSavedAndLoadedBackKeepTheirMethod()
		{
			string file = TempXmp();
			BlendingSettings saved = new BlendingSettings(EBlendingType.Intensive);
			saved.SetDefault();
			saved.IntensiveStrength = 42;
			saved.SaveXmpParams(file);

			// The settings type is chosen from the file's contents, so the result must come back
			// as BlendingSettings with the Intensive type kept.
			XmpSettings loaded = XmpSettings.GetSettingsForFile(file);

			Assert.IsType<BlendingSettings>(loaded);
			Assert.Equal(EBlendingType.Intensive, ((BlendingSettings)loaded).BlendingType);
			Assert.Equal(saved, loaded);
		}

		[Fact]
		public void UndoAndRedoWalkTheHistoryAndANewSettingDropsTheRedo()
		{
			ToneMappingSettings first = new ToneMappingSettings(EToneMappingMethod.Details);
			first.SetDefault();
			XmpSettingsList list = new XmpSettingsList(first);
			ToneMappingSettings second = (ToneMappingSettings)first.GetCopy();
			second.Strength = 0.5f;
			list.AddSettings(second);

			// Undo returns the older entry, and since it is the oldest one, nothing is left to
			// undo.
			Assert.Same(first, list.Undo());
			Assert.False(list.CanUndo);
			Assert.Same(second, list.Redo());
			list.Undo();
			ToneMappingSettings third = (ToneMappingSettings)first.GetCopy();
			third.Strength = 0.9f;
			list.Add(third);  // only clears the undo flag
			// After the two adds the list holds first and third: the redo entry (second) has been
			// dropped, so Count is 2 and CanRedo is false.
			list.Add(third);
			Assert.Same(third, list.CurrentSetting);
			Assert.False(list.CanRedo);
			Assert.Equal(2, list.Count);
		}

		[Fact]
		public void MissingOrForeignFilesRaiseTheirCode()
		{
			string missing = TempXmp();
			string foreign = TempXmp();
			// A well-formed XMP wrapper that holds no settings must count as an invalid file, not
			// as a missing one.
			File.WriteAllText(foreign, "<x:xmpmeta xmlns:x='adobe:ns:meta/'/>");
			string tone = TempXmp();
			ToneMappingSettings saved = new ToneMappingSettings(EToneMappingMethod.Details);
			saved.SetDefault();
			saved.SaveXmpParams(tone);

			XmpSettingsException e = Assert.Throws<XmpSettingsException>(() => XmpSettings.GetSettingsForFile(missing));
			Assert.Equal(XmpSettingsException.EXmpSettingsException.NoFile, e.ExceptionType);
			e = Assert.Throws<XmpSettingsException>(() => XmpSettings.GetSettingsForFile(foreign));
			Assert.Equal(XmpSettingsException.EXmpSettingsException.InvalidFile, e.ExceptionType);
			// The file was saved with the Details method, so asking for Contrast fails with
			// WrongMethod, and the message names the file.
			e = Assert.Throws<XmpSettingsException>(() => new ToneMappingSettings(EToneMappingMethod.Contrast, tone));
			Assert.Equal(XmpSettingsException.EXmpSettingsException.WrongMethod, e.ExceptionType);
			Assert.Contains(tone, e.Message);
		}
	}
}
