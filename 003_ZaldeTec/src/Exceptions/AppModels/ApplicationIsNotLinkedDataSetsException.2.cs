/*
 * Localizable business exception identified by an integer id; its constructors pass the id, with
 * an optional message and inner exception, to IdentifiableBusinessEntityException.
 */
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.AppModels;

public sealed class ApplicationIsNotLinkedDataSetsException : IdentifiableBusinessEntityException<int>, ILocalizable
{
    /// <summary>
    /// Same key for every instance, whichever constructor built it.
    /// </summary>
    public string LocalizationKey => "ApplicationIsNotLinkedDataSets";

    public ApplicationIsNotLinkedDataSetsException(int id)
        : base(id)
    {
    }

    public ApplicationIsNotLinkedDataSetsException(string message, int id)
        : base(message, id)
    {
    }

    public ApplicationIsNotLinkedDataSetsException(string message, Exception inner, int id)
        : base(message, inner, id)
    {
    }
}
