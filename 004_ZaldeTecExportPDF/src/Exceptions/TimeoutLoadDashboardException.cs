/*
 * Sealed business exception with parameterless, message and message-plus-inner constructors that
 * all defer to BusinessException.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.ExportPDF.Exceptions
{
	public sealed class TimeoutLoadDashboardException : BusinessException
	{
		public TimeoutLoadDashboardException() { }

		public TimeoutLoadDashboardException(string? message) : base(message) { }

		public TimeoutLoadDashboardException(string? message, Exception? inner) : base(message, inner) { }
	}
}
