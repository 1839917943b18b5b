/*
 * Localizable, unsealed business exception that can carry a relationship id; only the integer
 * constructor sets it.
 */
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.AppModels;

public class ModelRelationshipRawSetNoneTypeException : BusinessException, ILocalizable
{
    public string LocalizationKey => "ModelRelationshipSetNoneTypeError";
    
    /// <summary>
    /// Stays null when built by the parameterless or message constructors, so readers must handle a
    /// missing id.
    /// </summary>
    public int? RelationshipId { get; }

    public ModelRelationshipRawSetNoneTypeException()
    {
    }

    public ModelRelationshipRawSetNoneTypeException(int relationshipId)
    {
        RelationshipId = relationshipId;
    }

    public ModelRelationshipRawSetNoneTypeException(string message)
        : base(message)
    {
    }

    public ModelRelationshipRawSetNoneTypeException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
