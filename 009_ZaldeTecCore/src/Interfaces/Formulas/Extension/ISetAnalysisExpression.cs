/*
 * Holds nested DataConfigItem filter lists, a list of integers for blocked filters, and an
 * Identifiers value whose enum has two members, Dollar and _1.
 */
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.Core.Interfaces.Formulas.Extension;

public interface ISetAnalysisExpression
{
    public List<List<DataConfigItem>> ExpressionFilters { get; set; } // хранит перечень фильтров из set-analysis выражений
    public List<int> BlockedFilters { get; set; }
    public Identifiers Identifier { get; set; }

}

public enum Identifiers
{
    Dollar = 0,
    _1 = 1
}
