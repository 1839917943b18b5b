/*
 * Sealed business exception with the three usual constructors, each passing the message and inner
 * exception straight to BusinessException.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.ExportPDF.Exceptions
{
	public sealed class RangeResultIsNotConsistException : BusinessException
	{
		public RangeResultIsNotConsistException() { }

		public RangeResultIsNotConsistException(string? message) : base(message) { }

		public RangeResultIsNotConsistException(string? message, Exception? inner) : base(message, inner) { }
	}
}
