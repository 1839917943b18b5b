/*
 * Sealed localizable business exception identified by an integer id; its constructors forward the
 * id plus an optional message and inner exception to the base.
 */
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.AppModels;

public sealed class ModelRelationshipNotFoundException : IdentifiableBusinessEntityException<int>, ILocalizable
{
    public string LocalizationKey => "ModelRelationshipNotFound";
    
    public ModelRelationshipNotFoundException(int id)
        : base(id)
    {
    }

    public ModelRelationshipNotFoundException(string message, int id)
        : base(message, id)
    {
    }

    public ModelRelationshipNotFoundException(string message, Exception inner, int id)
        : base(message, inner, id)
    {
    }
}
