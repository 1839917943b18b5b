using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.SectionAccessTable;

/// <summary>
/// Required section access columns of the data set DataSetAlias have rows without a value.
/// </summary>
public sealed class MissingValueColumnsException : BusinessException
{
    public MissingValueColumnsException(string dataSetAlias, params string[] columns)
        : base($"Data set '{dataSetAlias}' has empty values in the columns: {string.Join(", ", columns)}")
    {
        DataSetAlias = dataSetAlias;
        Columns = columns;
    }

    public string DataSetAlias { get; }

    public string[] Columns { get; }
}
