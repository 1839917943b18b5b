/*
 * Graph contract: from field data, one row's string values and a column name, it returns
 * FormatValue objects keyed by string.
 */
using System.Collections.Generic;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;

namespace ZaldeTec.GraphTypeHandlers.Interfaces;

public interface IConditionalFormatGraph
{
    Dictionary<string, FormatValue> GetFormats(
        List<QueryFieldData> fieldData,
        string[] row,
        string columnName);
}
