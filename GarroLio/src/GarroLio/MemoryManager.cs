/*
 * Hands out PBuffer blocks either as raw HGlobal memory or, when the manager is enabled, as named
 * server-side shared-memory blocks tracked in an instance list. The static AllocMem, FreeMem,
 * ClonePBuffer and CopyPBuffer entry points read the useManager and serverSide flags set by
 * Initialize and route to the singleton's instance methods or to Marshal directly. In a 32-bit
 * process the constructor reserves most of the largest free address range. Every manager
 * allocation first calls ClearAddressSpace, which gives that reservation back and then churns a
 * large managed array through the garbage collector. Free and PBuffer.Dispose both keep the
 * allocateds list in step with the buffers that are still live.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Runtime.InteropServices;

using Quarevel.Utils;
using GarroLio.Exceptions;

#region MemoryManager
namespace GarroLio {
  #region class MemoryManager
  public class MemoryManager {
    #region Fields
    /// <summary>
    /// Both flags are static and are overwritten by each call to Initialize, including the implicit
    /// one made by the Instance property.
    /// </summary>
    private static bool useManager = false;
    private static bool serverSide = false;

    private PBuffer baseBuffer = null;

    private static MemoryManager instance = null;
    /// <summary>
    /// Holds server-side and shareable PBuffers in allocation order; managed and client buffers are
    /// never added here.
    /// </summary>
    private ArrayList allocateds = null;

    private int currProcessID;

    //Pointer to a large automatically chosen block of shared memory used to force Windows to start using 32-bit addresses.
    private IntPtr largeIntPtrHandle = IntPtr.Zero;
    /// <summary>
    /// Volatile so the unlocked check in ClearAddressSpace sees a cleared value written by another
    /// thread.
    /// </summary>
    private volatile IntPtr largeIntPtrAddr = IntPtr.Zero;
    private object largeIntPtrLock = new Object();

    private long counter = 0;
    private Object CounterLock = new Object();

    #endregion

    #region static_properties
    private static MemoryManager Instance {
      // A first use before Initialize, or after Initialize(false, …), creates the singleton with
      // both flags forced to true.
      get { if (instance == null) Initialize(true, true);  return instance; }
    }
    #endregion

    private int NumBuffer {
      get { return allocateds.Count;  }
    }
    private PBuffer LastAllocated {
      // Precondition: at least one buffer in the list, otherwise the index is -1 and ArrayList
      // throws.
      get { return allocateds[NumBuffer - 1] as PBuffer; }
    }
    #region static_methods

    /// <summary>
    /// Need to call this before you can use anything.  Only calling the static methods.
    /// Allows developers to enable or disable special memory management.  Disable for
    /// debugging errors or for 16-bit builds.  Enable for 32-bit release builds.
    /// </summary>
    public static void Initialize(bool enableManager, bool serverSide) {
      MemoryManager.useManager = enableManager;
      MemoryManager.serverSide = serverSide;
      if (useManager)
        instance = new MemoryManager();
    }
    #endregion

    private string GetNextBlockName() {
      long myCounter;
      // The lock makes each increment unique across threads, so no two blocks get the same number.
      lock (CounterLock)
        myCounter = ++counter;

      // E.g. process 1234 on its third block yields "mb1234-3"; the process id keeps names
      // distinct between processes sharing the namespace.
      return "mb" + currProcessID + '-' + myCounter;
    }



    #region instance_methods
    //________________________________________________________________
    /// <summary>
    /// Constructor reserves a large block of shared memory up front when the process
    /// has a 32-bit address space.  It is released again on the first allocation.
    /// </summary>
    public MemoryManager() {
      // Must exist before any Allocate or Free, which all walk this list.
      allocateds = new ArrayList();

      // Get default process handle
      currProcessID = Process.GetCurrentProcess().Id;

      if (MemoryUtils.ProcessHas32BitAddressSpace) {
        long maxVM = MemoryUtils.GetLargest32AddrBitMemoryBlockSize();

        // Takes 90% of the largest free range, e.g. 1000MB free gives a 900MB reservation, leaving
        // some room for other allocations until ClearAddressSpace releases it.
        long blockSize = (long) (maxVM * .9);
        MiscUtils.TraceMsg("Largest virtual block is {0}MB.  Allocating unmanaged block of {1}MB.", maxVM / 1048576, blockSize / 1048576);
        largeIntPtrHandle = SharedMemoryUtils.CreateSharedMemory((ulong) blockSize, "LargeBlock");
        // The mapped address is what ClearAddressSpace tests; a zero here means there is nothing
        // to release.
        largeIntPtrAddr = SharedMemoryUtils.MapSharedMemory(largeIntPtrHandle, 0, (ulong) blockSize);
      }
    }
    //________________________________________________________________
    /// <summary>
    /// primary case of allocate method.
    /// Creates a new server-side PBuffer block of the requested size.
    /// </summary>
    public PBuffer Allocate(Type type, long toAlloc) {
      // Defaults to shareable, so the block can later be mapped into this process by PBuffer.Map.
      return Allocate(type, toAlloc, true );
    }
    public PBuffer Allocate(Type type, long toAlloc, bool shareable) {
      // Runs on every allocation, but only the first call finds a reservation to release.
      ClearAddressSpace();
      MiscUtils.TraceMsg("Start Allocate: {0}", DateTime.Now);
      int size = Marshal.SizeOf(type);

      // Only a name and size are recorded; the memory itself is created lazily by Map or
      // ForceAllocation through the server handler.
      PBuffer buffer = PBuffer.MakeServerBuffer(type, toAlloc, shareable, GetNextBlockName());

      // Registered so Free and FindPBuffer can locate it later.
      this.allocateds.Add(buffer);
      MiscUtils.TraceMsg("*** ALLOCATED block of {0:#,0} {1}({2}) {3} -> {4}", toAlloc, buffer.ElementType.ToString(), buffer.FullLength, shareable ? "shared" : "unshared", buffer.MappingName);

      MiscUtils.TraceMsg("End Allocate: {0}", DateTime.Now);
      return buffer;
    }
    //________________________________________________________________
    /// <summary>
    /// shortcut since unknown pointers are byte arrays.
    /// </summary>
    public PBuffer Allocate(long toAlloc) {
      // Element count equals byte count here because the element type is byte.
      return Allocate(typeof(byte), toAlloc, true);
    }
    public PBuffer Allocate(long toAlloc, bool shareable) {
      return Allocate(typeof(byte), toAlloc, shareable);
    }

    //________________________________________________________________
    public PBuffer AllocateManaged(Type type, long toAlloc) {
      ClearAddressSpace();
      return PBuffer.MakeManagedBuffer(type, toAlloc);
    }

    //________________________________________________________________
    //Uses managed or shared memory, depending on size.
    public PBuffer AllocateOptimal(Type type, long toAlloc, bool shareable) {
      // Small requests stay in a managed array; only requests above the constant go to server
      // memory. The constant is compared with the element count, which equals bytes only for byte
      // elements.
      if (toAlloc > QuarevelConstants.MaxClientSideOptimAllocBytes)
        return Allocate(type, toAlloc, shareable);
      else
        return AllocateManaged(type, toAlloc);
    }

    //________________________________________________________________
    public PBuffer FindPBuffer(IntPtr ptr) {
      // Linear scan on AddressIfMapped, which does not map, so a buffer that has never been mapped
      // has a zero address and cannot be found this way.
      for (int cnt = 0; cnt < allocateds.Count; cnt++) {
        PBuffer curBuf = (PBuffer) allocateds[cnt];
        if (curBuf.AddressIfMapped == ptr)
          return curBuf;
      }
      return null;
    }
    //________________________________________________________________
    public void Free(IntPtr ptr2Free) {
      bool found = false;
      PBuffer toRemove = null;
      // Only the first buffer whose current mapped address equals the pointer is removed.
      for (int cnt = 0; cnt < allocateds.Count; cnt++) {
        PBuffer curBuf = (PBuffer) allocateds[cnt];
        if (curBuf.AddressIfMapped == ptr2Free) {
          allocateds.RemoveAt(cnt);
          toRemove = curBuf;
          found = true;

          MiscUtils.TraceMsg("*** FRED block of {0:#,0} at {1}", curBuf.Length, curBuf.Address);
          break;
        }

      }
      // Reached when no tracked buffer has that mapped address, including managed buffers, which
      // are never in the list.
      if (!found)
        throw new MemoryManagerException("Attempt to free pointer not assoicated with PBuffer");

      // Dispose only frees once the reference count reaches zero, but the buffer has already left
      // the list at this point.
      toRemove.Dispose();
      if (toRemove.BufferType != PBuffer.EBufferType.ClientSide)
        ProcessingServerHandler.Instance.DeleteServerMemory(toRemove.MappingName);
    }//Free

    //________________________________________________________________
    public void Free(PBuffer buffer2Free) {
      // Freeing an already disposed buffer is silently ignored.
      if (buffer2Free.BufferType == PBuffer.EBufferType.Disposed)
        return;
      // Managed buffers are not tracked, so they skip the lookup and go straight to Dispose.
      if (buffer2Free.BufferType != PBuffer.EBufferType.ClientSideManaged) {
        bool found = false;
        for (int cnt = 0; cnt < allocateds.Count; cnt++) {
          // Matched by reference, not by address, so an unmapped buffer can still be freed here.
          if (object.ReferenceEquals(buffer2Free, allocateds[cnt])) {
            allocateds.RemoveAt(cnt);
            found = true;
            break;
          }
        }
        if (!found)
          throw new MemoryManagerException("Attempt to free unknown PBuffer");
      }

      buffer2Free.Dispose();
    }

    //Should only be called by PBuffer's Dispose.
    internal void RemovePBufFromAllocList(PBuffer buf) {
      // Removes the first reference match and does nothing when the buffer is absent, which
      // happens when Free has already taken it out.
      for (int cnt = 0; cnt < allocateds.Count; cnt++) {
        if (object.ReferenceEquals(buf, allocateds[cnt])) {
          allocateds.RemoveAt(cnt);
          return;
        }
      }
    }

    #endregion
    #region static_methods


    //________________________________________________________________
    /// <summary>
    /// Will remove PBuffer from the shared memory list, but does not Dispose it.
    /// We need to ensure Dispose is called later or we will have mem leaks.
    /// The reason it has to be removed is that the client side refs will keep it from being allocated.
    /// </summary>
    internal static void RemovePBufferFromAllocList(PBuffer buf) {
      // Goes through Instance, so a call made before Initialize creates the manager as a side
      // effect.
      Instance.RemovePBufFromAllocList(buf);
    }

    public void ClearAddressSpace() {
      // Double-checked: the cheap unlocked test skips the lock once the reservation is gone, and
      // the second test inside the lock stops two threads from releasing it twice.
      if (largeIntPtrAddr != IntPtr.Zero) {
        lock (largeIntPtrLock) {
          if (largeIntPtrAddr != IntPtr.Zero) {
            SharedMemoryUtils.UnmapSharedMemory(largeIntPtrAddr);
            SharedMemoryUtils.CloseSharedMemory(largeIntPtrHandle);

            // Cleared before the managed pass, so later calls never repeat any of this work.
            largeIntPtrHandle = IntPtr.Zero;
            largeIntPtrAddr = IntPtr.Zero;

            //Chose managed because it scans the virtual memory space and finds a valid wholes instead of starting at 0, as unmanaged does.
            try {
              long maxVM = MemoryUtils.GetLargest32AddrBitMemoryBlockSize();
              // Uses 95% of the largest free range, which is now larger because the shared
              // reservation was just released.
              long blockSize = (long) (maxVM * .95);
              MiscUtils.TraceMsg("Largest virtual block is {0}MB.  Allocating managed block of {1}MB.", maxVM / 1048576, blockSize / 1048576);
              byte[] sharePreloader = new byte[blockSize];

              // Writing to both ends touches the first and last pages of the array before it is
              // dropped.
              sharePreloader[0] = 1;
              sharePreloader[blockSize - 1] = 1;

              sharePreloader = null;
              // Collects immediately so the array's memory goes back to the runtime before the
              // allocation that called this method proceeds.
              System.GC.Collect();
            }
            catch (Exception) {}
          }
        }
      }

    }

    #region misc
    //________________________________________________________________
    public static PBuffer AllocMem(Type type, long toAlloc, bool shareable) {
      // With the manager on, only server-side mode is supported for typed allocations; client mode
      // throws.
      if (useManager) {
        if (serverSide)
          return Instance.Allocate(type, toAlloc, shareable);
        else
          throw new NotImplementedException("Only server-side allocations are implemented");
      }
      // Bytes are the element size times the count, e.g. 10 ints need 4 × 10 = 40 bytes of HGlobal
      // memory.
      long buffSize = (Marshal.SizeOf(type) * toAlloc);
      return PBuffer.MakeClientBuffer(type, Marshal.AllocHGlobal(new IntPtr(buffSize)), toAlloc);
    }
    //________________________________________________________________
    public static PBuffer AllocMem(Type type, long toAlloc) {
      return AllocMem(type, toAlloc, false);
    }

    //________________________________________________________________
    public static PBuffer AllocMem(long toAlloc, bool shareable) {
      if (useManager){
        if (serverSide)
          return Instance.Allocate(toAlloc, shareable);
        else
          return Instance.Allocate(toAlloc); 
      }
      // The resulting buffer is ClientSide and must be released with FreeMem, because Dispose does
      // not free HGlobal memory.
      return PBuffer.MakeClientBuffer(Marshal.AllocHGlobal(new IntPtr(toAlloc)), toAlloc);
    }
    //________________________________________________________________
    public static PBuffer AllocMem(long toAlloc) {
      return AllocMem(toAlloc, false);
    }
    //________________________________________________________________
    public static PBuffer AllocManaged(Type type, long toAlloc) {
      // Goes through Instance, so it creates and enables the manager if it is not already set up.
      return Instance.AllocateManaged(type, toAlloc); 
    }
    //________________________________________________________________
    public static PBuffer AllocOptimal(long toAlloc, bool shareable) {
      return Instance.AllocateOptimal(typeof(byte), toAlloc, shareable);
    }
    //________________________________________________________________
    public static void FreeMem(IntPtr ptr2Free) {
      // The pointer must come from the same mode that allocated it: a tracked mapped address when
      // the manager is on, HGlobal memory otherwise.
      if (useManager)
        Instance.Free(ptr2Free);
      else
        Marshal.FreeHGlobal(ptr2Free);
    }

    //________________________________________________________________
    public static void FreeMem(PBuffer buffer2Free) {
      // A null buffer is a no-op.
      if (buffer2Free == null)
        return;
      // Client buffers are HGlobal memory even when the manager came on after they were made.
      if (useManager && buffer2Free.BufferType != PBuffer.EBufferType.ClientSide)
        Instance.Free(buffer2Free);
      else
        Marshal.FreeHGlobal(buffer2Free.Address);
    }

    //________________________________________________________________
    public static PBuffer ClonePBuffer(PBuffer pbuf) {
      PBuffer ret = null;
      switch (pbuf.BufferType) {
      case PBuffer.EBufferType.ClientSide:
        throw new NotImplementedException("Cannot clone ClientSide PBuffer yet");
      case PBuffer.EBufferType.ClientSideManaged:
        // GetByteArray casts the managed array to byte[], so only byte buffers can be copied this
        // way.
        if (pbuf.ElementType != typeof(byte))
          throw new NotImplementedException("Cannot clone Managed PBuffer which is not of element type byte");
        // AllocManaged goes through Instance, so cloning a managed buffer also creates the manager
        // if needed.
        ret = AllocManaged(pbuf.ElementType, pbuf.Length);
        Array.Copy(pbuf.GetByteArray(), ret.GetByteArray(), pbuf.Length);
        break;
      case PBuffer.EBufferType.ServerSide:
      case PBuffer.EBufferType.Shareable:
        // The clone keeps the source's element type, element count and shareable flag, and gets a
        // new block name.
        ret = AllocMem(pbuf.ElementType, pbuf.Length, pbuf.Shareable);

        // FullLength is used because CopyMemory counts bytes, e.g. 10 ints copy 40 bytes.
        ProcessingServerHandler.Instance.CopyMemory(pbuf, 0, ret, 0, pbuf.FullLength);
        break;
      case PBuffer.EBufferType.Disposed:
        throw new MemoryManagerException("Attempt to clone disposed PBuffer");
      default:
        throw new MemoryManagerException(String.Format("Attempt to clone PBuffer of unknown type {0}", pbuf.BufferType));
      }
      return ret;
    }
    //________________________________________________________________
    public static void CopyPBuffer(PBuffer src, long srcOffset, PBuffer dest, long destOffset, long bytes) {
      // The in-process Array.Copy path is used only when both sides are managed arrays; any mix
      // involving server or client memory goes through the server handler.
      if (src.BufferType == PBuffer.EBufferType.ClientSideManaged && dest.BufferType == PBuffer.EBufferType.ClientSideManaged)
        Array.Copy(src.GetByteArray(), srcOffset, dest.GetByteArray(), destOffset, bytes);
      else
        ProcessingServerHandler.Instance.CopyMemory(src, srcOffset, dest, destOffset, bytes);
    }
    //________________________________________________________________
    public static void ClearMemAddressSpace() {
      if (useManager)
        Instance.ClearAddressSpace();
    }

    #endregion

    #endregion //static_methods
  }
  #endregion
}
#endregion
