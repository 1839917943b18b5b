using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.AppModels;

/// <summary>
/// Исключение, выбрасываемое, когда модель уже содержит отношение между датасетами.
/// </summary>
public sealed class ModelRelationshipIsExistException : BusinessException, ILocalizable
{
    /// <summary>
    /// Левый атрибут поля, принадлежащий правому датасету.
    /// </summary>
    public int LeftFieldId { get; private set; }

    /// <summary>
    /// Правый атрибут поля, принадлежащий левому датасету.
    /// </summary>
    public int RightFieldId { get; private set; }

    /// <summary>
    /// Идентификатор приложения, к которому относятся датасеты.
    /// </summary>
    public int ApplicationId { get; private set;}

    /// <summary>
    /// The arguments are left field id, right field id and application id, all int, so a swap
    /// compiles silently. No message or inner exception reaches the base.
    /// </summary>
    public ModelRelationshipIsExistException(int leftFieldId, int rightFieldId, int applicationId)
    {
        LeftFieldId = leftFieldId;
        RightFieldId = rightFieldId;
        ApplicationId = applicationId;
    }

    /// <inheritdoc />
    public string LocalizationKey => "DataSetsAlreadyHaveRelationship";
}
