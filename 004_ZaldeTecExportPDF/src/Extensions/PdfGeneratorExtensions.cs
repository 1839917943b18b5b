/*
 * Internal helpers that wrap bytes or a memory stream's contents, together with a content-type
 * string, into an IFileContent.
 */
using ZaldeTec.Core.Interfaces.FileContents;
using ZaldeTec.ExportPDF.Contents;

namespace ZaldeTec.ExportPDF.Extensions
{
	internal static class PdfGeneratorExtensions
	{
		/// <summary>
		/// ToArray copies the stream's whole contents whatever its current Position.
		/// </summary>
		public static IFileContent ToFileContent(this MemoryStream ms, string typeContent) => new FileContent(ms.ToArray(), typeContent);

		public static IFileContent ToFileContent(this byte[] bytes, string typeContent) => new FileContent(bytes, typeContent);
	}
}
