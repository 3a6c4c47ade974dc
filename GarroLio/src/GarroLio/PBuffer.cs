/*
 * Wraps one memory block that is a raw pointer, a managed array, or named server-side shared
 * memory, and records its type, element count and whether it can be mapped. The static factories
 * set the kind, and the private constructor registers every instance with DebugMemoryTracker when
 * tracing is on. Shared blocks are created and mapped lazily by Map on first access through
 * Address or the indexer. Reference counting through GetNewRef and Dispose delays the release
 * until the last holder disposes. The final release unmaps, deletes the server block, removes the
 * buffer from MemoryManager's list and marks it Disposed.
 */
using System;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Quarevel.Utils;
using GarroLio.Exceptions;

namespace GarroLio {
  public class PBuffer : IDisposable {

    internal enum EBufferType {
      ClientSide = 0,
      ClientSideManaged = 1,
      ServerSide = 2,
      Shareable = 3,
      Disposed = 4,
    };

    private EBufferType bufferType;
    private long len;
    private Type type;
    private bool shareable;
    private string mappingName;
    private bool allocated = false;
    private Array managedArr;

    private object refLock = new object();
    /// <summary>
    /// Starts at one for the creator; each GetNewRef adds one and each Dispose removes one.
    /// </summary>
    private int refCount = 1;

    private IntPtr handle = IntPtr.Zero;

    private IntPtr ptr = IntPtr.Zero;

    //________________________________________________________________
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    public IntPtr Address  {
      get  {
        // Reading Address can create and map server memory as a side effect, and it throws for
        // managed, disposed or non-shareable buffers.
        Map();
        return ptr;
      }
    }//Address

    public byte[] GetByteArray() {
      // Managed buffers return their live array, so writes to the result change the buffer.
      if (bufferType == EBufferType.ClientSideManaged)
        return (byte[]) managedArr;

      // Copy memory into a byte array.  Obviously do not overfill.
      int size = (int) len;
      // The element count must fit in an int; otherwise this throws instead of truncating the
      // copy.
      if (size != len) //should never happen
        throw new ArgumentException("GetByteArray called on PBuffer larger than 2GB");

      byte[] realdata = new Byte[size];
      // Copies Length bytes, which is the element count, starting at the mapped address.
      Marshal.Copy(Address, realdata, 0, size);
      return realdata;
    }
    public Array ManagedArray {
      get {
        if (bufferType != EBufferType.ClientSideManaged)
          throw new ArgumentException("Attempt to call ManagedArray on buffer type that is not of type ClientSideManaged");

        return managedArr;
      }
    }
    public IntPtr AddressIfMapped {
      get {  return ptr;  }
    }
    public long Length {
      get { return len; }
      set { this.len = value; }
    }
    public bool Shareable {
      get { return shareable;  }
    }
    public bool IsManaged {
      get { return bufferType == EBufferType.ClientSideManaged; }
    }
    internal bool IsDisposed {
      get { return bufferType == EBufferType.Disposed; }
    }
    public string MappingName {
      get { return mappingName; }
    }
    public Type ElementType {
      get {  return type;  }
      set {  type = value;  }
    }
    public int ElementSize {
      get  {  return Marshal.SizeOf(type);  }
    }
    public long FullLength {
      // E.g. Length 10 with Int32 elements gives 40 bytes.
      get {  return Length * ElementSize;  }
    }
    internal EBufferType BufferType {
      get {
        return bufferType;
      }
    }  //BufferType

    //________________________________________________________________
    public static PBuffer GetNewRef(PBuffer obj) {
      return obj == null ? null : obj.GetNewRef();
    }

    /// <summary>
    /// Returns the same object rather than a copy; each call needs a matching Dispose before the
    /// block is released.
    /// </summary>
    public PBuffer GetNewRef()  {
      lock (refLock)
        refCount++;
      return this;
    }

    //________________________________________________________________
    private PBuffer() {
      if (MiscUtils.TracingEnabled)
        DebugMemoryTracker.Instance.AddAlloc(this);
    }

    //________________________________________________________________
    public static PBuffer MakeClientBuffer(Type type, IntPtr ptr, long len) {
      PBuffer r = new PBuffer();
      r.bufferType = EBufferType.ClientSide;
      r.ptr = ptr;
      r.len = len;
      r.type = type;


      return r;
    }

    //________________________________________________________________
    public static PBuffer MakeClientBuffer(IntPtr ptr, long len) {
      return MakeClientBuffer(typeof(byte), ptr, len);
    }

    //________________________________________________________________
    public static PBuffer MakeManagedBuffer(Type type, long len) {
      PBuffer r = new PBuffer();

      r.bufferType = EBufferType.ClientSideManaged;
      r.len = len;
      r.type = type;
      r.managedArr = Array.CreateInstance(type, len);
      return r;
    }

    //________________________________________________________________
    public static PBuffer MakeServerBuffer(Type type, long len, bool shareable, string mappingName) {
      PBuffer r = new PBuffer();
      r.bufferType = shareable ? PBuffer.EBufferType.Shareable : PBuffer.EBufferType.ServerSide;
      r.ptr = IntPtr.Zero;
      r.len = len;
      r.type = type;
      r.shareable = shareable;
      r.mappingName = mappingName;
      return r;
    }
    public static PBuffer MakeServerBuffer(long len, bool shareable, string mappingName) {
      return MakeServerBuffer(typeof(byte), len, shareable, mappingName);
    }

    public void Clear() {
      ProcessingServerHandler.Instance.ZeroMemory(this, 0, this.Length);
    }
    /// <summary>
    /// Maps the shared memory to the client machine's address space.  No-op if mapped or not a shareable or serverside buffer.
    /// </summary>
    /// <remark>
    /// This should not be called manually as I've done a decent job
    /// of making sure it is being called at all the appropriate places,
    /// including the accessors and conversion operators for PBuffer.
    /// </remark>
    public void Map() {
      if (bufferType == EBufferType.Disposed)
        throw new MemoryManagerException("Attempt to access disposed PBuffer");
      if (BufferType == EBufferType.ClientSideManaged)
        throw new MemoryManagerException("Attempt to map client-side managed PBuffer");

      if (BufferType == EBufferType.ClientSide)
        return;

      if (!Shareable)
        throw new MemoryManagerException("Attempt to map nonshareable memory");

      if (ptr != IntPtr.Zero)
        return;

      // A handle that is already open is reused; only the view is mapped again after an Unmap.
      if (handle == IntPtr.Zero) {
        // The server block is created only once per buffer, tracked by the allocated flag, which
        // Unmap never clears.
        if (!allocated) {
          ProcessingServerHandler.Instance.EnsureServerMemoryPresent(mappingName, FullLength, shareable);
          allocated = true;
        }
        handle = SharedMemoryUtils.AttachToSharedMemory(mappingName);
      }
      ptr = SharedMemoryUtils.MapSharedMemory(handle, 0, (ulong) FullLength);
    }


    /// <summary>
    /// Unmaps the shared memory from the client machine's address space.  No-op if already unmapped or not a shareable or serverside buffer. 
    /// </summary>
    public void Unmap() {
      if (bufferType == EBufferType.Disposed)
        throw new MemoryManagerException("Attempt to unmap disposed PBuffer");
      if (BufferType == EBufferType.ClientSideManaged)
        return;

      if (BufferType == EBufferType.ClientSide)
        return;

      if (ptr != IntPtr.Zero) {
        // The field is cleared before the unmap call, so a failure there cannot leave a stale
        // address behind.
        IntPtr temp = ptr;
        ptr = IntPtr.Zero;
        SharedMemoryUtils.UnmapSharedMemory(temp);
      }

      if (handle != IntPtr.Zero) {
        SharedMemoryUtils.CloseSharedMemory(handle);
        handle = IntPtr.Zero;
      }
    }

    /// <summary>
    /// Creates the server block without mapping it, for both server-side and shareable buffers;
    /// other kinds are ignored.
    /// </summary>
    public void ForceAllocation() {
      // This way getting the persistent memory to be used instantly without having to actually access it.
      // Seems to be necessary for nonmanaged code.  Otherwise you get these drops in performance before it is finally mapped.
      if(BufferType == EBufferType.ServerSide || BufferType == EBufferType.Shareable)
        if(!allocated) {
          ProcessingServerHandler.Instance.EnsureServerMemoryPresent(mappingName, FullLength, shareable);
          allocated = true;
        }
    }
    /// <summary>
    /// Moves this buffer onto a fresh copy of its server block under a new name, while the object
    /// identity and reference count stay the same.
    /// </summary>
    public void Reallocate() {
      if (BufferType == EBufferType.ServerSide || BufferType == EBufferType.Shareable) {
        //copy pbuffer
        PBuffer newBlock = MemoryManager.ClonePBuffer(this);

        // The clone is only a carrier for its new name, so it leaves the tracker while this buffer
        // stays listed.
        if (MiscUtils.TracingEnabled)
          DebugMemoryTracker.Instance.RemoveAlloc(newBlock);

        // The old mapping is dropped first so the next Map attaches to the new name rather than to
        // the stale handle.
        Unmap();
        ProcessingServerHandler.Instance.DeleteServerMemory(mappingName);
        mappingName = newBlock.MappingName;
        // Marking the clone Disposed hands ownership of its block to this buffer.
        newBlock.bufferType = EBufferType.Disposed;
        System.GC.SuppressFinalize(newBlock);
      }
    }

    public byte this[long index] {
      get {
        if (bufferType == EBufferType.ClientSideManaged)
          return ((byte[]) managedArr)[index];

        // Precondition: the index is below FullLength; the pointer path does not check the range.
        Map();
        unsafe  {
          byte* ptr = (byte*) Address.ToPointer();
          return *(ptr + index);
        }
      }

      set  {
        if (bufferType == EBufferType.ClientSideManaged) {
          ((byte[]) managedArr)[index] = value;
          return;
        }
        Map();
        unsafe  {
          byte* ptr = (byte*) Address.ToPointer();
          *(ptr + index) = value;
        }
      }
    }

    public byte GetByte(long offset) {
      // A non-shareable server buffer cannot be mapped, because Map throws for it, so bytes are
      // read through the server handler instead.
      if ((bufferType == EBufferType.ServerSide) && !shareable)
        return ProcessingServerHandler.Instance.GetByte(this, offset);
      else
        return this[offset];

    }
    public void SetByte(long offset, byte value) {
      // Same routing as GetByte, for the same reason.
      if ((bufferType == EBufferType.ServerSide) && !shareable)
        ProcessingServerHandler.Instance.SetByte(this, offset, value);
      else
        this[offset] = value;

    }
    public void Dispose() {
      bool needFree = false;

      // Only the decrement is locked; the call that brings the count to zero does the release
      // alone.
      lock (refLock) {
        refCount--;
        if (refCount == 0)
          needFree = true;
      }
      if (!needFree)
        return;

      // Unmap runs before the server block is deleted; for client and managed buffers it returns
      // at once.
      Unmap();
      if (BufferType == EBufferType.ClientSideManaged) {
        managedArr = null;
      }
      else if (bufferType == EBufferType.ServerSide || bufferType == EBufferType.Shareable) {
        MiscUtils.TraceMsg("*** FREEING block of {0:#,0} {1}({2}) named {3}", this.Length, this.ElementType.ToString(), this.FullLength, this.MappingName);
        ProcessingServerHandler.Instance.DeleteServerMemory(mappingName);

        // Keeps MemoryManager's list in step; when Free has already removed the buffer this does
        // nothing.
        MemoryManager.RemovePBufferFromAllocList(this);
      }
      if (MiscUtils.TracingEnabled)
        DebugMemoryTracker.Instance.RemoveAlloc(this);


      // From now on Map and Unmap throw, and MemoryManager.Free ignores the buffer.
      bufferType = EBufferType.Disposed;
    }
  }
}
