// Stand-in for the out-of-process processing server, which cannot be had here. It serves the memory
// calls of MemoryManager and PBuffer in this process: each server block is a named shared-memory block
// (SharedMemoryUtils) that the server keeps mapped, so unshared blocks are read and written through it.
using System;
using System.Collections.Generic;
using Quarevel.Utils;

namespace GarroLio
{
	public class ProcessingServerHandler
	{
		private static readonly ProcessingServerHandler instance = new ProcessingServerHandler();
		public static ProcessingServerHandler Instance { get { return instance; } }

		private class Block { public IntPtr Handle, Address; public long Length; }
		private readonly Dictionary<string, Block> blocks = new Dictionary<string, Block>();

		public void EnsureServerMemoryPresent(string mappingName, long length, bool shareable)
		{
			lock (blocks)
			{
				if (blocks.ContainsKey(mappingName)) return;
				Block b = new Block { Length = length, Handle = SharedMemoryUtils.CreateSharedMemory((ulong)length, mappingName) };
				b.Address = SharedMemoryUtils.MapSharedMemory(b.Handle, 0, (ulong)length);
				blocks[mappingName] = b;
			}
		}

		public void DeleteServerMemory(string mappingName)
		{
			Block b;
			lock (blocks)
			{
				if (mappingName == null || !blocks.TryGetValue(mappingName, out b)) return;
				blocks.Remove(mappingName);
			}
			SharedMemoryUtils.UnmapSharedMemory(b.Address);
			SharedMemoryUtils.CloseSharedMemory(b.Handle);
		}

		/// <summary>The server's own address of a buffer: its block for server buffers, else the client address.</summary>
		private IntPtr AddressOf(PBuffer buffer)
		{
			if (buffer.MappingName != null)
			{
				buffer.ForceAllocation();
				lock (blocks)
					return blocks[buffer.MappingName].Address;
			}
			return buffer.Address;
		}

		public unsafe void CopyMemory(PBuffer src, long srcOffset, PBuffer dest, long destOffset, long bytes)
		{
			byte* s = (byte*)AddressOf(src) + srcOffset;
			byte* d = (byte*)AddressOf(dest) + destOffset;
			Buffer.MemoryCopy(s, d, bytes, bytes);
		}

		public unsafe void ZeroMemory(PBuffer buffer, long offset, long length)
		{
			byte* p = (byte*)AddressOf(buffer) + offset;
			for (long i = 0; i < length * buffer.ElementSize; i++) p[i] = 0;
		}

		public unsafe byte GetByte(PBuffer buffer, long offset)
		{
			return ((byte*)AddressOf(buffer))[offset];
		}

		public unsafe void SetByte(PBuffer buffer, long offset, byte value)
		{
			((byte*)AddressOf(buffer))[offset] = value;
		}

		public long GetLargestFreeVirtualBlock()
		{
			return MemoryUtils.GetLargest32AddrBitMemoryBlockSize();
		}
	}
}
