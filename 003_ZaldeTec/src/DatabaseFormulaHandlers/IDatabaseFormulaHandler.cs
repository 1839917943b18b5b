/*
 * Declares how a formula handler turns a list of expression property objects into a SQL string,
 * given the config item, data configs keyed by string, a total flag and a caller-owned list of CTE
 * builders; dimensionSubQueryAlias may be omitted and then stays null.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.DatabaseFormulaHandlers;

public interface IDatabaseFormulaHandler
{
    SqlExpressionBuilder ExpressionBuilder { get; }

    Task<string> ConvertExpressionPropertiesToSqlAsync(
        List<IBaseExpressionProperties> expressionPropertiesList,
        DataConfigItem item,
        IReadOnlyDictionary<string, DataConfig> dataConfigs,
        bool total,
        List<CTEBuilder> cteBuilders,
        string dimensionSubQueryAlias = null,
        CancellationToken cToken = default
    );
}
