/*
 * Localizable business exception recording the left and right field ids and the application id;
 * the private setters mean only its single constructor assigns them.
 */
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.AppModels;

public sealed class ModelRelationshipIsExistException : BusinessException, ILocalizable
{
    public string LocalizationKey => "DataSetsAlreadyHaveRelationship";   
    
    /// <summary>
    /// Left field id
    /// </summary>
    public int LeftFieldId { get; private set; }

    /// <summary>
    /// Right field id
    /// </summary>
    public int RightFieldId { get; private set; }

    /// <summary>
    /// Application identifier
    /// </summary>
    public int ApplicationId { get; private set; }

    /// <summary>
    /// No message is supplied, so the parameterless BusinessException constructor runs implicitly.
    /// </summary>
    public ModelRelationshipIsExistException(int leftFieldId, int rightFieldId, int applicationId)
    {
        LeftFieldId = leftFieldId;
        RightFieldId = rightFieldId;
        ApplicationId = applicationId;
    }
}
