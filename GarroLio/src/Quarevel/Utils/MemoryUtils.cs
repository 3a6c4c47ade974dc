using System;
using System.Globalization;
using System.IO;

namespace Quarevel.Utils
{
	/// <summary>Address-space facts of this process.</summary>
	public static class MemoryUtils
	{
		public static bool ProcessHas32BitAddressSpace
		{
			get { return IntPtr.Size == 4; }
		}

		/// <summary>The largest gap between the mapped ranges of this process below 4 GB, read from /proc/self/maps.</summary>
		public static long GetLargest32AddrBitMemoryBlockSize()
		{
			const long top = 1L << 32;
			long largest = 0, previousEnd = 0x10000;
			foreach (string line in File.ReadAllLines("/proc/self/maps"))
			{
				string[] range = line.Split(' ')[0].Split('-');
				long start = long.Parse(range[0], NumberStyles.HexNumber), end = long.Parse(range[1], NumberStyles.HexNumber);
				if (start >= top) break;
				largest = Math.Max(largest, start - previousEnd);
				previousEnd = Math.Max(previousEnd, end);
			}
			return Math.Max(largest, top - previousEnd);
		}
	}
}
