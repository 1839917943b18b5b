using ZaldeTec.SerializationTypes.GraphResults;

namespace ZaldeTec.Export;

/// <summary>
/// Writes a visualization's result as a file (Excel or CSV, by the implementation).
/// </summary>
public interface IExport
{
    byte[] GetExportFileByteArray(BaseGraphResult data);
}
