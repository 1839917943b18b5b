using ZaldeTec.Core.Interfaces.Common;

namespace ZaldeTec.Core.Interfaces.Formulas.Extension;

public sealed class AggrGroupByField : ICloneable<AggrGroupByField>
{
    public int Id { get; set; }
    public string ColumnAlias { get; set; }
    /// <summary>The field's own column alias, before the aggr suffix that ColumnAlias carries.</summary>
    public string OrigColumnAlias { get; set; }

    /// <summary>
    /// Copies the values; strings are immutable, so sharing the aliases needs no deeper copy.
    /// </summary>
    public AggrGroupByField DeepCopy() => new ()
    {
        Id = Id,
        ColumnAlias = ColumnAlias,
        OrigColumnAlias = OrigColumnAlias,
    };
}
