/*
 * Keeps a process-wide list of live PBuffer objects, each with the stack trace taken when it was
 * recorded, so outstanding allocations can be inspected. PBuffer adds itself here when it is built
 * and removes itself on its final Dispose, when tracing is on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Quarevel.Utils;

namespace GarroLio {
  public class DebugMemoryTracker {
    private List<MemoryAlloc> list = new List<MemoryAlloc>();

    public class MemoryAlloc {
      public PBuffer Buffer { get; set; }
      public string MappingName { get { return Buffer.MappingName; } }
      public string Type { get { return Buffer.BufferType.ToString(); } }
      public long Length { get { return Buffer.Length; } }
      public string StackTrace { get; set; }

      /// <summary>
      /// Scales by powers of 1024 with one decimal, e.g. 1536 gives "1.5K" and 3221225472 gives
      /// "3.0G"; Length counts elements, so this is a byte figure only for byte buffers.
      /// </summary>
      public string FormattedLength {
        get {
          if (Length < 1024) return Length.ToString();
          else if (Length < 1048576) return string.Format("{0:F1}K", Length / 1024.0);
          else if (Length < 1073741824) return string.Format("{0:F1}M", Length / 1048576.0);
          else if (Length < 1099511627776) return string.Format("{0:F1}G", Length / 1073741824.0);
          else return string.Format("{0:F1}T", Length / 1099511627776.0);
        }
      }
    }

    private static DebugMemoryTracker instance = new DebugMemoryTracker();
    public static DebugMemoryTracker Instance {
      get { return instance; }
    }

    internal void AddAlloc(PBuffer buf) {
      // Drops the five innermost frames and keeps file and line details where symbols allow.
      list.Add(new MemoryAlloc { Buffer = buf, StackTrace = new StackTrace(5,true).ToString()});
    }

    internal void RemoveAlloc(PBuffer buf) {
      // Matches by reference and removes only the first entry; an unknown buffer is ignored.
      int ind = list.FindIndex(delegate(MemoryAlloc ma) { return object.ReferenceEquals(buf, ma.Buffer); });
      if (ind >= 0)
        list.RemoveAt(ind);
    }

    public List<MemoryAlloc> CurrentAllocs {
      get {
        // A snapshot copy, so callers can enumerate it while buffers are added or removed.
        return new List<MemoryAlloc>(list);
      }
    }

  }
}
