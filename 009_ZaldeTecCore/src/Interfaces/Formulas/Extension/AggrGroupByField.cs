using ZaldeTec.Core.Interfaces.Common;

namespace ZaldeTec.Core.Interfaces.Formulas.Extension;

public sealed class AggrGroupByField : ICloneable<AggrGroupByField>
{
    public int Id { get; set; }
    public string ColumnAlias { get; set; }

    /// <summary>
    /// Copies both values; strings are immutable, so sharing ColumnAlias needs no deeper copy.
    /// </summary>
    public AggrGroupByField DeepCopy() => new ()
    {
        Id = Id,
        ColumnAlias = ColumnAlias,
    };
}
