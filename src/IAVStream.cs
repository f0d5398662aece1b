/*
 * Declares a seekable byte stream that reads and writes through raw unmanaged pointers.
 */
namespace ALBELOR.AV
{
	public interface IAVStream
	{
		long Length { get; }
		long Position { get; }
		unsafe int Write(byte* buf, int count);
		unsafe int Read(byte* buf, int count);
		long Seek(long offset, System.IO.SeekOrigin origin);
	}
}
