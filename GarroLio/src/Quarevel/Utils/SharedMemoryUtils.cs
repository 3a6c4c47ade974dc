/*
 * Creates or opens named memory-mapped files and hands them out as IntPtr handles built from
 * GCHandles. MapSharedMemory turns a handle into a raw pointer to a view and records the view
 * under that address. UnmapSharedMemory finds the view by the same address, then releases and
 * disposes it. CloseSharedMemory disposes the file and frees its handle.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace Quarevel.Utils
{
	/// <summary>
	/// Named blocks of shared memory, handed out as handles and mapped views.
	/// A handle is a GCHandle of the open memory-mapped file; a mapped address keeps its view until unmapped.
	/// </summary>
	public static class SharedMemoryUtils
	{
		private static readonly Dictionary<long, MemoryMappedViewAccessor> views = new Dictionary<long, MemoryMappedViewAccessor>();

		public static IntPtr CreateSharedMemory(ulong size, string name)
		{
			return GCHandle.ToIntPtr(GCHandle.Alloc(MemoryMappedFile.CreateOrOpen(name, (long)size)));
		}

		public static IntPtr AttachToSharedMemory(string name)
		{
			return GCHandle.ToIntPtr(GCHandle.Alloc(MemoryMappedFile.OpenExisting(name)));
		}

		public static IntPtr MapSharedMemory(IntPtr handle, ulong offset, ulong size)
		{
			MemoryMappedFile file = (MemoryMappedFile)GCHandle.FromIntPtr(handle).Target;
			MemoryMappedViewAccessor view = file.CreateViewAccessor((long)offset, (long)size);
			unsafe
			{
				byte* ptr = null;
				view.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);
				// PointerOffset is the gap between the start of the mapped pages and the requested
				// offset, so the address points at that offset itself.
				IntPtr address = new IntPtr(ptr + view.PointerOffset);
				lock (views)
					views[address.ToInt64()] = view;
				return address;
			}
		}

		public static void UnmapSharedMemory(IntPtr address)
		{
			MemoryMappedViewAccessor view;
			lock (views)
			{
				// An address not mapped here, or already unmapped, is ignored.
				if (!views.TryGetValue(address.ToInt64(), out view)) return;
				views.Remove(address.ToInt64());
			}
			// Balances the AcquirePointer of MapSharedMemory before the view is disposed.
			view.SafeMemoryMappedViewHandle.ReleasePointer();
			view.Dispose();
		}

		public static void CloseSharedMemory(IntPtr handle)
		{
			GCHandle gch = GCHandle.FromIntPtr(handle);
			((MemoryMappedFile)gch.Target).Dispose();
			gch.Free();
		}
	}
}
