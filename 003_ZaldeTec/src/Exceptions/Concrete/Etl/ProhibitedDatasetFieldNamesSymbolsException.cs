/*
 * Keeps the given header list in a public settable property; no message is passed to the base.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.Etl;

public class ProhibitedDatasetFieldNamesSymbolsException : BusinessException
{
    public ProhibitedDatasetFieldNamesSymbolsException(List<string> invalidSymbolHeaders)
    {
        InvalidSymbolHeaders = invalidSymbolHeaders;
    }

    public List<string> InvalidSymbolHeaders { get; set; }
}
