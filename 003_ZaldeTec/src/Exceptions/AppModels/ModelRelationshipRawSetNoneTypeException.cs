using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.AppModels;

/// <summary>
/// Исключение, срабатывающее при попытке установить для связи моделей некорректный тип (None)
/// </summary>
public class ModelRelationshipRawSetNoneTypeException : BusinessException, ILocalizable
{
    /// <summary>
    /// Идентификатор обнаруженной связи моделей.
    /// </summary>
    public int? RelationshipId { get; }
    
    /// <summary>
    /// RelationshipId stays null here and in the message overloads. Only the int overload sets it,
    /// so handlers must allow for a missing id.
    /// </summary>
    public ModelRelationshipRawSetNoneTypeException() { }

    /// <summary>
    /// No message reaches the base from this overload.
    /// </summary>
    public ModelRelationshipRawSetNoneTypeException(int relationshipId)
    {
        RelationshipId = relationshipId;
    }

    /// <summary>
    /// Конструктор с сообщением
    /// </summary>
    public ModelRelationshipRawSetNoneTypeException(string message) : base(message) { }

    /// <summary>
    /// Конструктор с сообщением и внутренним исключением.
    /// </summary>
    public ModelRelationshipRawSetNoneTypeException(string message, Exception inner) : base(message, inner) { }

    /// <inheritdoc />
    public string LocalizationKey => "ModelRelationshipSetNoneTypeError";
}
