/*
 * Sealed localizable business exception holding left and right field ids, set once by its only
 * constructor and read-only afterwards.
 */
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.AppModels;

public sealed class ModelRelationshipValidationException : BusinessException, ILocalizable
{
    public string LocalizationKey => "ModelRelationshipValidationError";
    
    public int LeftFieldId { get; }

    public int RightFieldId { get; }

    public ModelRelationshipValidationException(int leftFieldId, int rightFieldId)
    {
        LeftFieldId = leftFieldId;
        RightFieldId = rightFieldId;
    }
}
