using ZaldeTec.Core.Configuration;
using ZaldeTec.DataHandlers.ExpressionBuilder;

namespace ZaldeTec.DatabaseFormulaHandlers.Implementation;


public class MSSQLDatabaseFormulaHandler : AbstractDatabaseFormulaHandler, IDatabaseFormulaHandler
{
    public MSSQLDatabaseFormulaHandler(DatabaseSettings databaseSettings) : base(databaseSettings)
    {
    }

    public override SqlExpressionBuilder ExpressionBuilder => new MsSqlExpressionBuilder();

    protected override string StartToDecimal()
    {
        return "CAST(";
    }

    /// <summary>
    /// Pairs with StartToDecimal to give CAST(x AS float), so "decimal" results here are floating
    /// point.
    /// </summary>
    protected override string EndToDecimal()
    {
        return $"AS float)";
    }

    protected override string StartToString()
    {
        return $"CAST(";
    }

    protected override string EndToString()
    {
        return $"AS CHAR)";
    }
}
