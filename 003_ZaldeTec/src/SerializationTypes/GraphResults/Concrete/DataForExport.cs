using System.Collections.Generic;
using System.Text.Json.Serialization;

using ZaldeTec.Core.Enums;

namespace ZaldeTec.SerializationTypes.GraphResults.Concrete;

/// <summary>
/// Данные для экспорта
/// </summary>
public sealed class DataForExport
{
    /// <summary>
    /// Данные
    /// </summary>
    public List<Dictionary<string, GraphResultValue>> FlatData { get; set; }

    /// <summary>
    /// Column, row and metric names of the pivot layout for the exported data.
    /// </summary>
    public PivotTableElementNames ElementNames { get; set; }

    /// <summary>
    /// Data type of each field, keyed by field name.
    /// </summary>
    public Dictionary<string, DataSetFieldDataType> FieldDataTypes { get; set; }
}

/// <summary>
/// Наименования элементов сводной таблицы
/// </summary>
public sealed class PivotTableElementNames
{
    /// <summary>
    /// Наименования колонок
    /// </summary>
    public List<string> Columns { get; set; }

    /// <summary>
    /// Наименования строк
    /// </summary>
    public List<string> Rows { get; set; }

    /// <summary>
    /// Наименования метрик
    /// </summary>
    public List<string> Values { get; set; }
}

/// <summary>
/// Структура строки сводной таблицы
/// </summary>
public sealed class PivotTableRow
{
    /// <summary>
    /// Ключ строки
    /// </summary>
    public string Key { get; set; }

    /// <summary>
    /// Заголовок строки
    /// </summary>
    public string Title { get; set; }

    /// <summary>
    /// Уровень строки
    /// </summary>
    public int Level { get; set; }

    /// <summary>
    /// Признак строки с итогом
    /// </summary>
    public bool IsSubtotalRow { get; set; }

    /// <summary>
    /// Данные
    /// </summary>
    public List<PivotTableData> Data { get; set; }
}

/// <summary>
/// Данные для сводной таблицы
/// </summary>
public sealed class PivotTableData
{
    /// <summary>
    /// Ключ данных
    /// </summary>
    public string Key { get; set; }

    /// <summary>
    /// Данные
    /// </summary>
    public Dictionary<string, GraphResultValue> Values { get; set; }
}

/// <summary>
/// Pivot column header; Level is internal only and is not serialized.
/// </summary>
public sealed class PivotTableColumn
{
    public string Key { get; set; }
    public string Title { get; set; }
    [JsonIgnore]
    public int Level { get; set; }
    public string FieldKey { get; set; }
    public bool IsSubtotalColumn { get; set; }
    /// <summary>
    /// Keys of the parent columns, indexed by level.
    /// </summary>
    public Dictionary<int, string> ParentKeys { get; set; }
}
