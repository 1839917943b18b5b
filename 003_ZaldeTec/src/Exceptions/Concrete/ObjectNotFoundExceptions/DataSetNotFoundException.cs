/*
 * A not-found exception that also implements ILocalizable, exposing the fixed key
 * "DataSetIsNotFound" on every instance, whatever message is supplied.
 */
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;

public sealed class DataSetNotFoundException : EvvivioObjectNotFoundException, ILocalizable
{
    public string LocalizationKey => "DataSetIsNotFound";

    public DataSetNotFoundException()
    {
    }

    public DataSetNotFoundException(string message) : base(message)
    {
    }

    public DataSetNotFoundException(string message, Exception inner) : base(message, inner)
    {
    }
}
