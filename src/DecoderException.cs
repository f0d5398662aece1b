/*
 * An ApplicationException subtype with parameterless and message constructors.
 */
using System;

namespace ALBELOR.AV
{
	public class DecoderException : System.ApplicationException
	{
		public DecoderException() { }
		public DecoderException(String Message) : base(Message)
		{
		}
	}
}
