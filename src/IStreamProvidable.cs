/*
 * Lets a caller supply a function that opens a Stream for a given path.
 */
using System;
using System.IO;

namespace ALBELOR.AV
{
	public interface IStreamProvidable
	{
		Func<string, Stream> OpenStreamForPath { set; }
	}
}
