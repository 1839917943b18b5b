using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.SectionAccessTable;

/// <summary>
/// The application cannot take a section access table built from this data set; carries the same
/// two parts as TableIsMissingColumnsException (the offending columns and the data set alias).
/// </summary>
public sealed class IsNotValidApplicationForSectionAccessException : BusinessException
{
    public IsNotValidApplicationForSectionAccessException(string missingColumns, string dataSetAlias)
        : base($"The application is not valid for section access from data set '{dataSetAlias}': {missingColumns}")
    {
        MissingColumns = missingColumns;
        DataSetAlias = dataSetAlias;
    }

    public string MissingColumns { get; }

    public string DataSetAlias { get; }

    public void Deconstruct(out string missingColumns, out string dataSetAlias)
    {
        missingColumns = MissingColumns;
        dataSetAlias = DataSetAlias;
    }
}
