using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.SectionAccessTable;

/// <summary>
/// A data set cannot become a section access table because required access columns are missing.
/// MissingColumns is the comma-separated list, e.g. "ACCESS, OMIT".
/// </summary>
public sealed class TableIsMissingColumnsException : BusinessException
{
    public TableIsMissingColumnsException(string missingColumns, string dataSetAlias)
        : base($"Data set '{dataSetAlias}' is missing the section access columns: {missingColumns}")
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
