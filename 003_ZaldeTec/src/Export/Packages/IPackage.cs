/*
 * Common export package contract: serialize to bytes, report dimensions, read cells.
 */
namespace ZaldeTec.Export.Packages
{
    public interface IPackage
    {
        byte[] ToByteArray();

        int RowsCount { get; }
        int ColumnsCount { get; }

        string GetValue(int row, int column);
    }
}
