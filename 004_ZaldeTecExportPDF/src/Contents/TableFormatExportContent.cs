using ZaldeTec.Core.Interfaces.FileContents;

namespace ZaldeTec.ExportPDF.Contents
{
	/// <summary>
	/// A table export (xlsx, csv); the flag tells that the row limit cut it short.
	/// </summary>
	public sealed record TableFormatExportContent(ISimpleEntity Info, IFileContent FileContent, bool IsDataRowsExportLimitReached)
		: ITableFormatExportContent;
}
