using System;

namespace ALBELOR.AV
{
	  public partial class AVBuffer
	  {
		  /// <summary>
		  /// Frees the memory and takes it out of the totals; the buffer can be given a new Length
		  /// afterwards.
		  /// </summary>
		  public void Dispose()
		  {
			  if (_Buffer == IntPtr.Zero) return;
			  Interop.Lib.av_free(_Buffer);
			  _Buffer = IntPtr.Zero;
			  lock ( ActualBuffers ) {
				  TotalBytes -= _Length;
				  TotalCount--;
				  ActualBuffers.Remove(this);
			  }
			  _Length = 0;
		  }
	  }
}
