using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using GarroLio;

namespace Quarevel.Utils
{
	/// <summary>
	/// Tracing, small string and array helpers, and the memory watch of a started process.
	/// Tracing is on when the environment variable QUAREVEL_TRACE is set.
	/// </summary>
	public static class MiscUtils
	{
		public static readonly bool TracingEnabled = Environment.GetEnvironmentVariable("QUAREVEL_TRACE") != null;

		public static void TraceMsg(string format, params object[] args)
		{
			TraceMsg(false, format, args);
		}

		/// <summary>Traces the message; with always set, even when tracing is off.</summary>
		public static void TraceMsg(bool always, string format, params object[] args)
		{
			if (!TracingEnabled && !always) return;
			Trace.WriteLine(args == null || args.Length == 0 ? format : string.Format(format, args));
		}

		public static void TracePerf(string format, params object[] args)
		{
			TraceMsg(format, args);
		}

		public static void TraceMemory(string where)
		{
			if (TracingEnabled)
				TraceMsg("{0}: managed {1:#,0} bytes, working set {2:#,0} bytes", where, GC.GetTotalMemory(false), Environment.WorkingSet);
		}

		/// <summary>Traces the memory in use beside the kilobytes that the caller expects to need.</summary>
		public static void TraceMemory(string where, long expectedKB)
		{
			TraceMemory(string.Format("{0} (expects {1:#,0} KB)", where, expectedKB));
		}

		public static void TraceMemoryDump(bool full, string title)
		{
			if (!TracingEnabled) return;
			TraceMsg(title);
			foreach (DebugMemoryTracker.MemoryAlloc alloc in DebugMemoryTracker.Instance.CurrentAllocs)
				TraceMsg("{0} {1} {2}{3}", alloc.MappingName, alloc.Type, alloc.FormattedLength, full ? "\n" + alloc.StackTrace : "");
		}

		public static bool StringIsSet(string s)
		{
			return !string.IsNullOrEmpty(s);
		}

		[DllImport("kernel32", CharSet = CharSet.Ansi)]
		static extern IntPtr LoadLibrary(string fileName);

		[DllImport("kernel32", CharSet = CharSet.Ansi)]
		static extern IntPtr GetProcAddress(IntPtr module, string procName);

		/// <summary>True when the DLL can be loaded and exports the function; false where either is missing.</summary>
		public static bool DLLFunctionPresent(string dllName, string functionName)
		{
			try
			{
				IntPtr module = LoadLibrary(dllName);
				return module != IntPtr.Zero && GetProcAddress(module, functionName) != IntPtr.Zero;
			}
			catch (Exception)
			{
				// No kernel32 (Mono on Linux): no Windows DLL is present.
				return false;
			}
		}

		public static string DumpArray(Array arr)
		{
			return arr == null ? "null" : DumpArrayRange(arr, 0, arr.Length);
		}

		public static string DumpArrayRange(Array arr, int start, int count)
		{
			if (arr == null) return "null";
			StringBuilder sb = new StringBuilder("[");
			int end = Math.Min(arr.Length, start + count);
			for (int i = start; i < end; i++)
				sb.Append(i > start ? ", " : "").Append(arr.GetValue(i));
			return sb.Append("]").ToString();
		}

		public static string DumpArrayRange(PBuffer buffer, int start, int count)
		{
			byte[] bytes = new byte[Math.Max(0, Math.Min(count, buffer.FullLength - start))];
			for (int i = 0; i < bytes.Length; i++) bytes[i] = buffer.GetByte(start + i);
			return DumpArray(bytes);
		}

		/// <summary>The text of a zero-terminated array of 8-bit characters.</summary>
		public static string GetStringFromArrayOfChar8(byte[] chars)
		{
			if (chars == null) return "";
			int len = Array.IndexOf(chars, (byte)0);
			return Encoding.Default.GetString(chars, 0, len < 0 ? chars.Length : len);
		}

		/// <summary>An open-dialog filter: all images first, then one entry for each kind of image.</summary>
		public static string GetImagesFiterString()
		{
			string[] labels = { QuarevelConstants.TextJpegExtensionLabel, QuarevelConstants.TextTiffExtensionLabel, QuarevelConstants.TextPsdExtensionLabel, "HDR", "EXR", QuarevelConstants.TextRawExtensionLabel };
			StringBuilder all = new StringBuilder();
			StringBuilder each = new StringBuilder();
			for (int i = 0; i < labels.Length; i++)
			{
				string patterns = "*." + string.Join(";*.", QuarevelConstants.AllImagesExtensionsByType[i]);
				all.Append(i > 0 ? ";" : "").Append(patterns);
				each.AppendFormat("|{0} ({1})|{1}", labels[i], patterns);
			}
			return "Images|" + all + each;
		}

		public static string PathToUrl(string path)
		{
			return new Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri;
		}

		public static string UrlToFormattedUrl(string url)
		{
			return Uri.UnescapeDataString(url);
		}

		public static void memcpy(IntPtr dest, IntPtr src, UIntPtr count)
		{
			unsafe
			{
				Buffer.MemoryCopy(src.ToPointer(), dest.ToPointer(), (long)count.ToUInt64(), (long)count.ToUInt64());
			}
		}

		private static Process process2Monitor;
		private static Timer monitorTimer;

		/// <summary>The largest working set seen of the monitored process, in bytes.</summary>
		public static long maxProcessMemory;

		/// <summary>A started process whose peak memory is sampled into maxProcessMemory until it is set to null.</summary>
		public static Process Process2Monitor
		{
			get { return process2Monitor; }
			set
			{
				if (monitorTimer != null) monitorTimer.Dispose();
				monitorTimer = null;
				process2Monitor = value;
				if (value == null) return;
				maxProcessMemory = 0;
				monitorTimer = new Timer(delegate(object state)
				{
					try
					{
						Process p = (Process)state;
						p.Refresh();
						maxProcessMemory = Math.Max(maxProcessMemory, p.WorkingSet64);
					}
					catch (Exception) { }
				}, value, 0, 200);
			}
		}
	}
}
