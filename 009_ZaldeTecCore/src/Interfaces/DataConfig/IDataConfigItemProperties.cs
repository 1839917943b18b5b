/*
 * Flat contract for one data-config item's properties. It carries an id and title, an enabled
 * flag, and a formula with its original text, SQL-mode flag, field ids and parsed expression
 * parts. It also holds filter values and join, sort and value types, a row-or-column target with
 * key, and a count with a merge-other flag and alias. Every value-type member except Id is
 * nullable, so unset stays distinct from false or zero.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using System.Collections.Generic;

namespace ZaldeTec.Core.Interfaces.DataConfig;

public interface IDataConfigItemProperties
{
    public int Id { get; set; }
    public string Title { get; set; }

    public bool? Enabled { get; set; }

    public string Formula { get; set; }
    public bool? IsSqlMode { get; set; }
    public string OriginalFormula { get; set; }
    public int[] FieldIds { get; set; }
    public List<IBaseExpressionProperties> FormulaExpressionPropertiesList { get; set; }
    public List<string> Values { get; set; }
    public FilterType? FilterType { get; set; }
    public JoinType? Join { get; set; }
    public bool? IsDeleted { get; set; }

    public ConfigSortType? SortType { get; set; }

    public ConfigValueType? Type { get; set; }
    public RowOrColumnType? ApplyFor { get; set; }

    public bool? IsPlusMinus { get; set; }
    public string Key { get; set; }

    public int? Count { get; set; }

    public bool? MergeOther { get; set; }
    public string OtherAlias { get; set; }
}
