/*
 * Unsealed business exception with the standard constructors. BrowserNotInstalledWithInfoException
 * derives from it, so catching this type catches both.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.ExportPDF.Exceptions
{
	public class BrowserNotInstalledException : BusinessException
	{
		public BrowserNotInstalledException() { }

		public BrowserNotInstalledException(string? message) : base(message) { }

		public BrowserNotInstalledException(string? message, Exception? inner) : base(message, inner) { }
	}
}
