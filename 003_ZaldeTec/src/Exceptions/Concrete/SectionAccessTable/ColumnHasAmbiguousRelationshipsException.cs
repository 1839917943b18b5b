using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.SectionAccessTable;

/// <summary>
/// A column would be joined to the section access table through more than one relationship.
/// </summary>
public sealed class ColumnHasAmbiguousRelationshipsException : BusinessException
{
    public ColumnHasAmbiguousRelationshipsException(string message) : base(message)
    {
    }
}
