/*
 * Manages a block of memory obtained through Interop.Lib.av_malloc, together with its length and a
 * list of owner objects. The constructor registers the first owner and then sets Length, and the
 * Length setter is what allocates. RemoveOwner calls Dispose once the owner list becomes empty.
 * Every allocation also bumps the static TotalBytes and TotalCount tallies and is recorded in
 * ActualBuffers under one lock. CopyFrom and Copy check the requested ranges and then move bytes
 * one at a time.
 */
using System;
using System.Runtime.InteropServices;


namespace ALBELOR.AV
{
	  public partial class AVBuffer : IDisposable
	  {

		  private static int NextID = 1;

		  private IntPtr _Buffer;
		  public IntPtr Buffer {
			get { return _Buffer; }
		  }

		  public static implicit operator IntPtr(AVBuffer buffer) {
			  return buffer._Buffer;
		  }

		  /// <summary>
		  /// Interlocked.Increment returns the new value, so subtracting 1 yields the value before
		  /// the increment. With NextID starting at 1, the first instance gets Id 1 and leaves
		  /// NextID at 2, even when instances are created on several threads at once.
		  /// </summary>
		  private int Id = System.Threading.Interlocked.Increment(ref NextID) - 1;
		  public static int TotalCount;
		  public static long TotalBytes;
		  public string Info;
		  public System.Collections.Generic.List<object> Owners = new System.Collections.Generic.List<object>();
		  private static System.Collections.Generic.List<AVBuffer> ActualBuffers = new System.Collections.Generic.List<AVBuffer>();

		  private const uint MEM_COMMIT = 0x1000;
		  private const uint PAGE_READWRITE = 0x04;
		  private const uint MEM_RELEASE = 0x8000;
		  private const int FILE_BEGIN = 0;
		  private const int FILE_CURRENT = 1;
		  private const int FILE_END = 2;

		  /// <summary>
		  /// The owner is added before Length is set, so a new buffer always has one owner. A
		  /// length of 0 equals the initial _Length, so the setter returns early and no memory is
		  /// allocated.
		  /// </summary>
		  public AVBuffer( int length, object owner )
		  {
			  AddOwner(owner);
			  this.Length = length;
		  }


		  public AVBuffer AddOwner(object owner) {
			  lock (Owners)
			  {
				  Owners.Add(owner);
			  }
			  return this;
		  }

		  /// <summary>
		  /// The count check and Dispose run inside the Owners lock, so a concurrent AddOwner
		  /// cannot slip in between. Removing an owner that is absent still reaches the check, and
		  /// Dispose runs again if the count is already 0.
		  /// </summary>
		  public void RemoveOwner(object owner) {
			  lock (Owners) {
				  Owners.Remove(owner);
				  if ( Owners.Count == 0 )
					  Dispose();
			  }
		  }

		  [DllImport("ntdll.dll")]
		  private static extern UInt64 RtlCompareMemory(IntPtr Source1, IntPtr Source2, UInt64 length);

		  [DllImport("kernel32.dll", SetLastError = true)]
		  private static extern IntPtr VirtualAlloc(IntPtr lpAddress, uint dwSize, uint flAllocationType, uint flProtect);

		  [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		  private static extern uint SetFilePointer([In] IntPtr hFile, [In] uint lDistanceToMove, [Out, Optional] uint lpDistanceToMoveHigh, [In] int dwMoveMethod);

		  [DllImport("kernel32.dll", SetLastError = true)]
		  private static extern bool VirtualFree(IntPtr lpAddress, uint dwSize, uint dwFreeType);

		  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		  private static extern int ReadFile(IntPtr hFile, IntPtr lpBuffer, uint nNumberOfBytesToRead, ref uint lpNumberOfBytesRead, int lpOverlapped);

		  /// <summary>
		  /// Only the destination range is checked against Length. The caller must make sure that
		  /// fromptr + fromindex has length readable bytes.
		  /// </summary>
		  public unsafe void CopyFrom(IntPtr fromptr, int fromindex, int toindex, int length)
		  {
			  if ( toindex+length > Length )
			  {
				  throw new Exception("length exceeds destination buffer");
			  }
			  byte* from = (byte*)fromptr + fromindex;
			  byte* to = (byte*)Buffer + toindex;
			  CopyBytes(from, to, length);
		  }

		  public static unsafe void Copy(AVBuffer frombuffer, int fromindex, AVBuffer tobuffer, int toindex, int length)
		  {
			  if ( fromindex+length > frombuffer.Length ) {
				  throw new Exception("length exceeds source buffer");
			  }
			  if ( toindex+length > tobuffer.Length ) {
				  throw new Exception("length exceeds destination buffer");
			  }
			  byte* from = (byte*)frombuffer.Buffer + fromindex;
			  byte* to = (byte*)tobuffer.Buffer + toindex;
			  CopyBytes(from, to, length);
		  }

		  /// <summary>
		  /// Copies forward, one byte per step. A zero or negative length copies nothing.
		  /// </summary>
		  private static unsafe void CopyBytes(byte* from, byte* to, int length)
		  {
			  while ( length-- > 0 )
				  *to++ = *from++;
		  }

		  private int _Length;
		  public int Length {					
		       get { return _Length; }
		       // Setting the current value is a no-op, which keeps the existing block. Any other
		       // value calls Dispose before a new block is requested, so the old contents are not
		       // carried over.
		       set {
				 if ( _Length == value ) return;					 
		         Dispose();
		         // av_malloc returning zero is turned into an exception while Length is still 0.
		         _Buffer = Interop.Lib.av_malloc(value);					
				 if (_Buffer == IntPtr.Zero)
					 throw new Exception($"cannot allocate avbuffer for {value} bytes");
		         this._Length = value;

				 // The tallies and the ActualBuffers list share the ActualBuffers lock, so buffers
				 // allocated in parallel keep TotalBytes and TotalCount consistent.
				 lock ( ActualBuffers ) {
					TotalBytes += Length;
					TotalCount++;
					ActualBuffers.Add(this);
                 }
		       }
		   }

		   public override string ToString()
		   {
		   	return "buf len:"+_Length+" owned:"+Owners.Count + (Owners.Count > 0 ? " first:"+Owners[0] : string.Empty ); 
		   }

	}
}
