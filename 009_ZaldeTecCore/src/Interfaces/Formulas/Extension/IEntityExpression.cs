/*
 * Read-only dataset and field names, plus a settable DataSetFieldDTO for the same expression.
 */
using ZaldeTec.Core.DTOs.DataSetFields;

namespace ZaldeTec.Core.Interfaces.Formulas.Extension;

public interface IEntityExpression
{
    public string Field { get; }
    public string DataSet { get; }
    public DataSetFieldDTO DataSetField { get; set; }
}
