using ZaldeTec.Core.Interfaces.FileContents;

namespace ZaldeTec.ExportPDF.Contents
{
	/// <summary>
	/// An exported file together with the object it was made from.
	/// </summary>
	public sealed record ExportContent(ISimpleEntity Info, IFileContent FileContent) : IExportContent;
}
