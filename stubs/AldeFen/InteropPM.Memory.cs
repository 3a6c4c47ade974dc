// Stand-in for the native image engine (InteropPM), which cannot be had here: its memory members.
// They work on PBuffers of every kind: managed arrays, client memory, and server blocks, which the
// engine reaches through their shared-memory mapping as the processing server does. Offsets and
// lengths are in bytes; a range outside a buffer throws ArgumentOutOfRangeException rather than
// touching memory that is not the buffer's.
using System;
using System.IO;
using System.Runtime.InteropServices;

using GarroLio;
using Quarevel.Utils;

namespace AldeFen
{
	public static partial class InteropPM
	{
		/// <summary>
		/// The bytes of a PBuffer at a fixed address for as long as the view lives.
		/// </summary>
		private sealed unsafe class BufferView : IDisposable
		{
			private GCHandle pin;
			private IntPtr handle = IntPtr.Zero;
			private IntPtr mapped = IntPtr.Zero;

			public readonly byte* Pointer;
			public readonly long Length;

			public BufferView(PBuffer buffer, string argumentName)
			{
				if (buffer == null)
				{
					throw new ArgumentNullException(argumentName);
				}
				if (buffer.IsManaged)
				{
					Array array = buffer.ManagedArray;
					pin = GCHandle.Alloc(array, GCHandleType.Pinned);
					Pointer = (byte*)pin.AddrOfPinnedObject();
					Length = (long)Buffer.ByteLength(array);
				}
				else if (buffer.MappingName != null && !buffer.Shareable)
				{
					// An unshared server block cannot be mapped through the PBuffer; the engine maps
					// the block by its name, as the processing server holding it does.
					buffer.ForceAllocation();
					Length = buffer.Length;
					handle = SharedMemoryUtils.AttachToSharedMemory(buffer.MappingName);
					mapped = SharedMemoryUtils.MapSharedMemory(handle, 0, (ulong)Length);
					Pointer = (byte*)mapped;
				}
				else
				{
					Pointer = (byte*)buffer.Address;
					Length = buffer.FullLength;
				}
			}

			/// <summary>Throws unless [offset, offset + count) lies inside the buffer.</summary>
			public void Check(long offset, long count, string what)
			{
				if (offset < 0 || count < 0 || offset > Length || count > Length - offset)
				{
					throw new ArgumentOutOfRangeException(what, string.Format("{0} bytes at offset {1} do not fit a buffer of {2} bytes", count, offset, Length));
				}
			}

			public void Dispose()
			{
				if (mapped != IntPtr.Zero)
				{
					SharedMemoryUtils.UnmapSharedMemory(mapped);
					mapped = IntPtr.Zero;
				}
				if (handle != IntPtr.Zero)
				{
					SharedMemoryUtils.CloseSharedMemory(handle);
					handle = IntPtr.Zero;
				}
				if (pin.IsAllocated)
				{
					pin.Free();
				}
			}
		}

		/// <summary>Copies count bytes, correctly also when the two ranges overlap.</summary>
		private static unsafe void MoveBytes(byte* source, byte* dest, long count)
		{
			if (count <= 0 || source == dest)
			{
				return;
			}
			if (dest < source || dest >= source + count)
			{
				Buffer.MemoryCopy(source, dest, count, count);
				return;
			}
			// The destination starts inside the source: copy from the end, in blocks no longer
			// than the distance, so no block overwrites source bytes not yet copied.
			long step = Math.Min(dest - source, 1L << 20);
			long done = count;
			while (done > 0)
			{
				long n = Math.Min(step, done);
				done -= n;
				Buffer.MemoryCopy(source + done, dest + done, n, n);
			}
		}

		/// <summary>
		/// Copies length bytes from source at sourceOffset to dest at destOffset. Returns 1.
		/// </summary>
		public static int CopyMem(PBuffer source, long sourceOffset, long length, PBuffer dest, long destOffset)
		{
			MoveMem(source, sourceOffset, length, dest, destOffset);
			return 1;
		}

		/// <summary>
		/// Moves length bytes from source at sourceOffset to dest at destOffset; the two ranges
		/// may overlap when source and dest are the same buffer.
		/// </summary>
		public static unsafe void MoveMem(PBuffer source, long sourceOffset, long length, PBuffer dest, long destOffset)
		{
			using (BufferView from = new BufferView(source, "source"))
			{
				from.Check(sourceOffset, length, "source");
				if (ReferenceEquals(source, dest))
				{
					from.Check(destOffset, length, "dest");
					MoveBytes(from.Pointer + sourceOffset, from.Pointer + destOffset, length);
					return;
				}
				using (BufferView to = new BufferView(dest, "dest"))
				{
					to.Check(destOffset, length, "dest");
					MoveBytes(from.Pointer + sourceOffset, to.Pointer + destOffset, length);
				}
			}
		}

		/// <summary>
		/// 1 when the first length bytes of both buffers are equal, 0 when they differ or a
		/// buffer is shorter than length.
		/// </summary>
		public static unsafe int memBlocksEqual(PBuffer first, PBuffer second, long length)
		{
			if (ReferenceEquals(first, second))
			{
				return 1;
			}
			using (BufferView a = new BufferView(first, "first"))
			using (BufferView b = new BufferView(second, "second"))
			{
				if (length < 0 || a.Length < length || b.Length < length)
				{
					return 0;
				}
				long i = 0;
				for (; i + 8 <= length; i += 8)
				{
					if (*(long*)(a.Pointer + i) != *(long*)(b.Pointer + i))
					{
						return 0;
					}
				}
				for (; i < length; i++)
				{
					if (a.Pointer[i] != b.Pointer[i])
					{
						return 0;
					}
				}
				return 1;
			}
		}

		/// <summary>
		/// ORs length bytes of source, from sourceOffset, into dest at destOffset (masks of one bit
		/// per pixel).
		/// </summary>
		public static unsafe void mergeBlocksWithOr(int length, byte[] source, long sourceOffset, PBuffer dest, long destOffset)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}
			if (length < 0 || sourceOffset < 0 || sourceOffset > source.Length || length > source.Length - sourceOffset)
			{
				throw new ArgumentOutOfRangeException("source", string.Format("{0} bytes at offset {1} do not fit a mask of {2} bytes", length, sourceOffset, source.Length));
			}
			using (BufferView to = new BufferView(dest, "dest"))
			{
				to.Check(destOffset, length, "dest");
				byte* d = to.Pointer + destOffset;
				for (long i = 0; i < length; i++)
				{
					d[i] |= source[sourceOffset + i];
				}
			}
		}

		/// <summary>
		/// Copies the rows of an image from a buffer with rows of rowStrideIn samples to one with
		/// rows of rowStrideOut samples, each sample bps / 8 bytes. Each row carries
		/// min(width * spp, rowStrideIn, rowStrideOut) samples; the rest of an output row is set to
		/// 0. Mode 0, the only one the program uses, copies the samples as they are.
		/// </summary>
		public static void copyAndConvertImageRows(int width, int height, int rowStrideIn, int rowStrideOut, int spp, int bps, int mode, PBuffer source, PBuffer dest)
		{
			copyAndConvertImageRows(width, height, rowStrideIn, rowStrideOut, spp, bps, mode, source, 0, dest, 0);
		}

		public static unsafe void copyAndConvertImageRows(int width, int height, int rowStrideIn, int rowStrideOut, int spp, int bps, int mode, PBuffer source, long sourceOffset, PBuffer dest, long destOffset)
		{
			if (bps != 8 && bps != 16 && bps != 32)
			{
				throw new ArgumentException("Bits per sample must be 8, 16 or 32, not " + bps, "bps");
			}
			if (width < 0 || height < 0 || spp <= 0 || rowStrideIn < 0 || rowStrideOut < 0)
			{
				throw new ArgumentException("Negative image size, row stride, or no samples");
			}
			if (height == 0)
			{
				return;
			}
			long bytesPerSample = bps / 8;
			long rowIn = rowStrideIn * bytesPerSample;
			long rowOut = rowStrideOut * bytesPerSample;
			long copied = Math.Min((long)width * spp, Math.Min(rowStrideIn, rowStrideOut)) * bytesPerSample;
			using (BufferView from = new BufferView(source, "source"))
			using (BufferView to = new BufferView(dest, "dest"))
			{
				from.Check(sourceOffset, rowIn * (height - 1) + copied, "source");
				to.Check(destOffset, rowOut * height, "dest");
				bool sameMemory = ReferenceEquals(source, dest);
				// Within one buffer, rows moving towards its end are done last row first, so no
				// row is overwritten before it is read.
				bool backwards = sameMemory && (destOffset > sourceOffset || rowOut > rowIn);
				for (long i = 0; i < height; i++)
				{
					long y = backwards ? height - 1 - i : i;
					byte* s = from.Pointer + sourceOffset + y * rowIn;
					byte* d = (sameMemory ? from.Pointer : to.Pointer) + destOffset + y * rowOut;
					MoveBytes(s, d, copied);
					for (long k = copied; k < rowOut; k++)
					{
						d[k] = 0;
					}
				}
			}
		}

		/// <summary>
		/// Reads up to length bytes of a file into the buffer; bytesRead[0] receives how many were
		/// read.
		/// </summary>
		public static unsafe void load_buffer(string fileName, PBuffer buffer, long length, IntPtr[] bytesRead)
		{
			long total = 0;
			using (BufferView to = new BufferView(buffer, "buffer"))
			using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				to.Check(0, length, "length");
				byte[] chunk = new byte[1 << 20];
				while (total < length)
				{
					int n = fs.Read(chunk, 0, (int)Math.Min(chunk.Length, length - total));
					if (n <= 0)
					{
						break;
					}
					Marshal.Copy(chunk, 0, (IntPtr)(to.Pointer + total), n);
					total += n;
				}
			}
			if (bytesRead != null && bytesRead.Length > 0)
			{
				bytesRead[0] = new IntPtr(total);
			}
		}

		/// <summary>Writes the first length bytes of the buffer to a new file.</summary>
		public static unsafe void save_buffer(string fileName, PBuffer buffer, long length)
		{
			using (BufferView from = new BufferView(buffer, "buffer"))
			using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				from.Check(0, length, "length");
				byte[] chunk = new byte[1 << 20];
				long done = 0;
				while (done < length)
				{
					int n = (int)Math.Min(chunk.Length, length - done);
					Marshal.Copy((IntPtr)(from.Pointer + done), chunk, 0, n);
					fs.Write(chunk, 0, n);
					done += n;
				}
			}
		}
	}
}
