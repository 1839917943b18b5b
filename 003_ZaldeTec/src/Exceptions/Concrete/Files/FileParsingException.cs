/*
 * Merges an error text and a suggested resolution into one message while keeping the resolution in
 * its own property.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.Files;

public sealed class FileParsingException : BusinessException
{
    public string PossibleProblemResolving { get; set; }

    public FileParsingException(string errorMsg, string possibleProblemResolving) : base(
        CreateMsg(errorMsg, possibleProblemResolving))
    {
        PossibleProblemResolving = possibleProblemResolving;
    }

    public FileParsingException(string errorMsg, string possibleProblemResolving, Exception innerException) : base(
        CreateMsg(errorMsg, possibleProblemResolving), innerException)
    {
        PossibleProblemResolving = possibleProblemResolving;
    }

    /// <summary>
    /// Example: ("Bad row", "Check delimiter") gives "Bad row. Check delimiter."; when either part
    /// is null, only errorMsg is returned.
    /// </summary>
    private static string? CreateMsg(string? errorMsg, string possibleProblemResolving)
    {
        if (errorMsg == null || possibleProblemResolving == null)
        {
            return errorMsg;
        }

        return errorMsg + ". " + possibleProblemResolving + ".";
    }

    /// <summary>
    /// This overload leaves PossibleProblemResolving null.
    /// </summary>
    public FileParsingException(string errorMsg) : base(errorMsg)
    {
    }
}
