using ZaldeTec.Core.Interfaces.FileContents;

namespace ZaldeTec.ExportPDF.Contents
{
	/// <summary>
	/// A file's bytes with their content type, as the PDF generator and the exports hand them out.
	/// </summary>
	public sealed record FileContent(byte[] Content, string ContentType) : IFileContent;
}
