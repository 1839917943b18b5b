/*
 * Localizable, unsealed business exception identified by an integer id, with constructors for the
 * id alone, with a message, and with message and inner exception.
 */
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.AppModels;

public class DatasetIsNotInDwhException : IdentifiableBusinessEntityException<int>, ILocalizable
{
    public string LocalizationKey => "DatasetIsNotInDwh";

    public DatasetIsNotInDwhException(int id) : base(id)
    {
    }

    public DatasetIsNotInDwhException(string message, int id) : base(message, id)
    {
    }

    public DatasetIsNotInDwhException(string message, Exception inner, int id) : base(message, inner, id)
    {
    }
}
