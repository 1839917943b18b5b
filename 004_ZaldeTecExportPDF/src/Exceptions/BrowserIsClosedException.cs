/*
 * Sealed business exception with only the three standard constructors, each passing its arguments
 * to BusinessException.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.ExportPDF.Exceptions
{
	public sealed class BrowserIsClosedException : BusinessException
	{
		public BrowserIsClosedException() { }

		public BrowserIsClosedException(string? message) : base(message) { }

		public BrowserIsClosedException(string? message, Exception? inner) : base(message, inner) { }
	}
}
