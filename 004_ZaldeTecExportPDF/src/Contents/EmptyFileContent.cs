using ZaldeTec.Core.Interfaces.FileContents;

namespace ZaldeTec.ExportPDF.Contents
{
	/// <summary>
	/// The file of an export that produced none (not found, access denied, cancelled): no bytes and
	/// no content type.
	/// </summary>
	public sealed record EmptyFileContent() : IFileContent
	{
		public byte[] Content => Array.Empty<byte>();

		public string ContentType => string.Empty;
	}
}
