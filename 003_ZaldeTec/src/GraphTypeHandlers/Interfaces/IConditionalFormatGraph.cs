using System.Collections.Generic;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;

namespace ZaldeTec.GraphTypeHandlers.Interfaces
{
    /// <summary>
    /// Интерфейс реализуется графиками, которым необходимо условное форматирование
    /// </summary>
    public interface IConditionalFormatGraph
    {
        /// <summary>
        /// Takes one row and one column name, so formats are resolved cell by cell.
        /// </summary>
        Dictionary<string, FormatValue> GetFormats(List<QueryFieldData> fieldData, string[] row, string columnName);
    }
}
