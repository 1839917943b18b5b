/*
 * Small single-purpose interfaces that formula expressions combine as needed: alias text, a
 * coalescable flag, dimension id and title, entity field and data set names with the resolved
 * field DTO, set-analysis filters, total grouping, a numeric UId and the raw expression text.
 * IGetFieldSelectionExpressionProperties and IAggregateValueExpression are built from these.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.Core.Interfaces.Formulas.Extension;

public interface IAliasableExpression
{
    string AliasExpression { get; set; }
}

public interface ICoalescableExpression
{
    bool Coalescable { get; set; }
}

public interface IDimensionExpression
{
    public int Id { get; set; }
    public string Title { get; set; }
}

public interface IEntityExpression
{
    string Field { get; }
    string DataSet { get; }
    DataSetFieldDTO DataSetField { get; set; }
}

public interface ISetAnalysisExpression
{
    /// <summary>
    /// Filter groups as a list of lists of DataConfigItem; BlockedFilters holds a separate list of
    /// int ids.
    /// </summary>
    List<List<DataConfigItem>> ExpressionFilters { get; set; }
    List<int> BlockedFilters { get; set; }
    Identifiers Identifier { get; set; }
}

/// <summary>
/// Dollar is 0 and _1 is 1, the values stored when this enum is serialized as a number.
/// </summary>
public enum Identifiers
{
    Dollar,
    _1
}

public interface ITotalExpression
{
    /// <summary>
    /// Grouping as ordered pairs of an int key and a string, so the same key can appear more than
    /// once.
    /// </summary>
    List<KeyValuePair<int, string>> TotalGrouping { get; set; }
}

public interface IUIdExpression
{
    ulong UId { get; }
}

public interface IValueExpression
{
    string Expression { get; }
}
