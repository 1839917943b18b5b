namespace ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;

/// <summary>
/// A formula names a data set that the application does not have.
/// </summary>
public sealed class FormulaNotFoundDatasetException : EvvivioObjectNotFoundException
{
    /// <summary>
    /// Name of the data set as the formula gives it.
    /// </summary>
    public string? EntitySource { get; }

    public FormulaNotFoundDatasetException()
    {
    }

    public FormulaNotFoundDatasetException(string message) : base(message)
    {
    }

    public FormulaNotFoundDatasetException(string message, string? entitySource) : base(message)
    {
        EntitySource = entitySource;
    }

    public FormulaNotFoundDatasetException(string message, Exception inner) : base(message, inner)
    {
    }
}
