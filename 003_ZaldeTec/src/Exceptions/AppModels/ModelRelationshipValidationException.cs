using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.AppModels;

/// <summary>
/// Исключение, выбрасываемое, когда Model Relationship не проходит валидацию.
/// </summary>
public sealed class ModelRelationshipValidationException : BusinessException, ILocalizable
{
    /// <summary>
    /// Левый атрибут поля, принадлежащий правому датасету.
    /// </summary>
    public int LeftFieldId { get; }

    /// <summary>
    /// Правый атрибут поля, принадлежащий левому датасету.
    /// </summary>
    public int RightFieldId { get; }

    /// <summary>
    /// Left and right are both int, so swapped arguments compile silently. Unlike
    /// ModelRelationshipIsExistException, no application id is kept and no message reaches the
    /// base.
    /// </summary>
    public ModelRelationshipValidationException(
        int leftFieldId,
        int rightFieldId
    )
    {
        LeftFieldId = leftFieldId;
        RightFieldId = rightFieldId;
    }

    /// <inheritdoc />
    public string LocalizationKey => "ModelRelationshipValidationError";
}
