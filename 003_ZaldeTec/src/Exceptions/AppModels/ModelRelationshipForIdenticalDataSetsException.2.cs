/*
 * Sealed localizable business exception with no extra data; each of its three constructors passes
 * its arguments unchanged to BusinessException.
 */
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.AppModels;

public sealed class ModelRelationshipForIdenticalDataSetsException : BusinessException, ILocalizable
{
    /// <summary>
    /// Constant key, identical for all instances.
    /// </summary>
    public string LocalizationKey => "ModelRelationshipForIdenticalDataSetsError";
    
    public ModelRelationshipForIdenticalDataSetsException()
        : base()
    {
    }

    public ModelRelationshipForIdenticalDataSetsException(string message)
        : base(message)
    {
    }

    public ModelRelationshipForIdenticalDataSetsException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
