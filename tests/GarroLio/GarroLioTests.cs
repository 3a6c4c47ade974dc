/*
 * Tests for the registry settings store, the memory manager's buffers, file-name helpers, the
 * natural-order comparer, the progress notifier and exception messages. The registry and memory
 * test classes share one xUnit collection, so they never run in parallel with each other or with
 * other classes in that collection. Several memory tests reach private fields and properties
 * through reflection to check state the public API doesn't expose.
 */
using System;
using System.Collections;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Windows.Forms;
using GarroLio;
using GarroLio.Exceptions;
using Quarevel.Utils;
using Xunit;

namespace Quarevel.Tests.Core
{
	[Collection("Registry and memory")]
	public class RegistryAccessTests
	{
		[Fact]
		public void SettingsAreWrittenAndReadBack()
		{
			RegistryAccess.MainLeft = 123;
			RegistryAccess.MainWidth = 1234;
			RegistryAccess.DefaultWhiteBalanceEnum = EWhiteBalance.Custom;
			RegistryAccess.HdrGenerationWhiteBalanceEnum = EWhiteBalance.AsShot;

			Assert.Equal(123, RegistryAccess.MainLeft);
			Assert.Equal(1234, RegistryAccess.MainWidth);
			// The same value name lives in two sections, stored apart.
			Assert.Equal(EWhiteBalance.Custom, RegistryAccess.DefaultWhiteBalanceEnum);
			Assert.Equal(EWhiteBalance.AsShot, RegistryAccess.HdrGenerationWhiteBalanceEnum);
		}

		[Fact]
		public void MissingOrMistypedValuesGiveTheDefault()
		{
			// With the value removed, the getter falls back to its default of 10.
			RegistryAccess.RemoveQuarevelKey(RegistryAccess.GeneralSection, RegistryAccess.KeyMainWindowState);
			Assert.Equal(10, RegistryAccess.MainWindowState);
			// A text value where a number is expected is treated like a missing one, so the
			// default comes back, not 5.
			RegistryAccess.SetQuarevelKey(RegistryAccess.GeneralSection, RegistryAccess.KeyMainWindowState, "5");
			Assert.Equal(10, RegistryAccess.MainWindowState);
		}

		[Fact]
		public void FloatSettingsAreReadBackFromTheTextTheRegistryKeeps()
		{
			// The float goes through the text form the registry keeps, and 2f must come back
			// exactly.
			RegistryAccess.CombinationSettings.SetGhostingDetection(RegistryAccess.GenerateHDRSection, 2f);
			Assert.Equal(2f, RegistryAccess.CombinationSettings.GetGhostingDetection(RegistryAccess.GenerateHDRSection));
		}
	}

	[Collection("Registry and memory")]
	public class MemoryManagerTests
	{
		/// <summary>
		/// Worked values: a[i] = 3i, so copying 8 bytes from offset 4 gives b[0] = a[4] = 12 and
		/// b[7] = a[11] = 33. Writing 99 into a[0] afterwards must leave the clone's 0, which shows
		/// the clone has its own memory.
		/// </summary>
		private static void AllocateCopyCloneAndFree(bool manager)
		{
			MemoryManager.Initialize(manager, true);
			PBuffer a = MemoryManager.AllocMem(16, true);
			PBuffer b = MemoryManager.AllocMem(16, true);
			for (int i = 0; i < 16; i++) a.SetByte(i, (byte)(i * 3));

			MemoryManager.CopyPBuffer(a, 4, b, 0, 8);
			PBuffer clone = MemoryManager.ClonePBuffer(a);

			Assert.Equal(12, b.GetByte(0));
			Assert.Equal(33, b.GetByte(7));
			Assert.Equal(a.GetByteArray(), clone.GetByteArray());
			a.SetByte(0, 99);
			Assert.Equal(0, clone.GetByte(0));

			MemoryManager.FreeMem(a);
			MemoryManager.FreeMem(b);
			MemoryManager.FreeMem(clone);
		}

		[Fact]
		public void ClientBuffersWithTheManagerOff()
		{
			// With the manager off, the indexer and GetByte see the same byte, but cloning is not
			// supported and throws.
			MemoryManager.Initialize(false, false);
			PBuffer a = MemoryManager.AllocMem(8);
			a[3] = 7;
			Assert.Equal(7, a.GetByte(3));
			Assert.Throws<NotImplementedException>(() => MemoryManager.ClonePBuffer(a));
			MemoryManager.FreeMem(a);
		}

		[Fact]
		public void ServerBuffersAreCopiedClonedAndFreed()
		{
			AllocateCopyCloneAndFree(true);
		}

		[Fact]
		public void UnsharedServerBuffersGoThroughTheServer()
		{
			MemoryManager.Initialize(true, true);
			PBuffer a = MemoryManager.AllocMem(4, false);
			a.SetByte(2, 42);
			Assert.Equal(42, a.GetByte(2));
			// An unshared buffer can't be mapped; it throws both before and after the buffer is
			// freed.
			Assert.Throws<MemoryManagerException>(() => a.Map());
			a.Clear();
			Assert.Equal(0, a.GetByte(2));
			MemoryManager.FreeMem(a);
			Assert.Throws<MemoryManagerException>(() => a.Map());
		}

		[Fact]
		public void AReallocatedBufferIsReadFromItsNewBlock()
		{
			MemoryManager.Initialize(true, true);
			PBuffer a = MemoryManager.AllocMem(4, true);
			a[2] = 42;
			// After Reallocate the buffer's contents are read from the new block, so 42 must
			// survive the move.
			a.Reallocate();
			Assert.Equal(42, a[2]);
			a.Clear();
			Assert.Equal(0, a[2]);
			MemoryManager.FreeMem(a);
		}

		[Fact]
		public void AClientBufferIsFreedAfterTheManagerCameOn()
		{
			// No manager yet, as at the program's start: the managed allocation turns one on.
			FieldInfo instance = typeof(MemoryManager).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);
			object inUse = instance.GetValue(null);
			instance.SetValue(null, null);
			MemoryManager.Initialize(false, true);
			PBuffer a = MemoryManager.AllocMem(8);
			MemoryManager.AllocOptimal(8, false).Dispose();
			instance.SetValue(null, inUse);
			MemoryManager.FreeMem(a);
		}

		[Fact]
		public void AWideSharedBufferIsMappedWhole()
		{
			MemoryManager.Initialize(true, true);
			PBuffer a = MemoryManager.AllocMem(typeof(float), 4, true);
			// SharedMemoryUtils keeps one view per buffer address; for a float buffer that view's
			// capacity must equal FullLength.
			IDictionary views = (IDictionary)typeof(SharedMemoryUtils).GetField("views", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			Assert.Equal(a.FullLength, ((MemoryMappedViewAccessor)views[a.Address.ToInt64()]).Capacity);
			MemoryManager.FreeMem(a);
		}

		[Fact]
		public void FindPBufferSkipsUnsharedBuffers()
		{
			MemoryManager.Initialize(true, true);
			PBuffer unshared = MemoryManager.AllocMem(4, false);
			PBuffer shared = MemoryManager.AllocMem(4, true);
			// Instance is non-public and is read by reflection. The unshared buffer allocated
			// first must not be returned for the shared buffer's address.
			object manager = typeof(MemoryManager).GetProperty("Instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			Assert.Same(shared, ((MemoryManager)manager).FindPBuffer(shared.Address));
			MemoryManager.FreeMem(unshared);
			MemoryManager.FreeMem(shared);
		}
	}

	public class FileUtilsTests
	{
		[Fact]
		public void SuffixGoesBeforeAnImageExtensionOnly()
		{
			Assert.Equal("/a/b_hdr.jpg", FileUtils.AddSuffixToImage("/a/b.jpg", "_hdr"));
			// Without an image extension, the suffix goes on the very end of the name.
			Assert.Equal("a.txt_x", FileUtils.AddSuffixToImage("a.txt", "_x"));
			Assert.Equal("b.jpg", FileUtils.GetFileOnly("/a/b.jpg"));
			Assert.True(FileUtils.IsImageFile("x.CR2"));
			Assert.False(FileUtils.IsImageFile("x.doc"));
		}

		[Fact]
		public void NaturalComparerOrdersRunsOfDigitsByTheirValue()
		{
			// Digit runs are compared as numbers, so img2 comes before img10. IMG2 still sorts
			// between img1 and img10, so upper case doesn't move it to the front.
			string[] names = { "img12", "IMG2", "img10", "img1" };
			Array.Sort(names, new NaturalComparer());
			Assert.Equal(new[] { "img1", "IMG2", "img10", "img12" }, names);
		}
	}

	public class GlobalProgressNotifierTests
	{
		[Fact]
		public void TasksAreWeightedByTheirMaximum()
		{
			GlobalProgressNotifier notifier = new GlobalProgressNotifier();
			using (Form form = new Form())
			{
				notifier.ApplicationForm = form;
				object taskbar = typeof(GlobalProgressNotifier).GetField("taskBar", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(notifier);
				Func<string, object> read = name => taskbar.GetType().GetField(name).GetValue(taskbar);
				object a = new object(), b = new object();

				notifier.SetTaskProgress(a, 50, 100);
				notifier.SetTaskProgress(b, 0, 300);
				// Together the tasks have done 50 of 400, one eighth; 125 matches that on a scale
				// of 1000, not the unweighted mean of a half and zero.
				Assert.Equal(125UL, read("Completed"));

				notifier.TaskFinished(a, true);
				notifier.TaskFinished(b, false);
				// Once every task has finished, the taskbar state goes back to None, even though b
				// finished with false.
				Assert.Equal(Windows7TaskbarUtils.ETBProgressState.None, read("State"));
				GC.KeepAlive(a); GC.KeepAlive(b);
			}
		}
	}

	public class ExceptionTests
	{
		[Fact]
		public void FullMessageHasTheHeadlineThenTheCause()
		{
			CantOpenImageException e = new CantOpenImageException(CantOpenImageException.ELoadingImageError.TiffIsZip, "x.tif");
			// GetFullErrorMessage formats with the name passed to it (y.tif), not the one given at
			// construction, and puts a blank line before the cause.
			Assert.Equal(string.Format(LocalText.TextMsgErrTifComp1, "y.tif") + "\n\n" + LocalText.TextMsgErrTifComp2, e.GetFullErrorMessage("y.tif"));
			Assert.Equal(string.Format(LocalText.TextMsgErrOpen, "x.tif"), new CantOpenImageException(CantOpenImageException.ELoadingImageError.NoFile, "x.tif").Message);
		}
	}
}
