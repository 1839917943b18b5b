/*
 * Adds reading a cell's formatted text by row and column.
 */
namespace ZaldeTec.Export.Packages
{
    public interface IExcelPackage : IPackage
    {
        string GetFormattedValue(int row, int column);
    }
}
