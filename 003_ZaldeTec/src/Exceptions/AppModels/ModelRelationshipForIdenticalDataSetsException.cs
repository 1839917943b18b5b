using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.AppModels;

/// <summary>
/// Исключение, выбрасываемое, когда пытаются создать модельное отношение для одинаковых датасетов
/// </summary>
public sealed class ModelRelationshipForIdenticalDataSetsException : BusinessException, ILocalizable
{
    /// <summary>
    /// Конструктор по умолчанию.
    /// </summary>
    public ModelRelationshipForIdenticalDataSetsException() { }

    /// <summary>
    /// Конструктор с сообщением
    /// </summary>
    public ModelRelationshipForIdenticalDataSetsException(string message) : base(message) { }

    /// <summary>
    /// Конструктор с сообщением и внутренним исключением.
    /// </summary>
    public ModelRelationshipForIdenticalDataSetsException(string message, Exception inner) : base(message, inner) { }

    /// <inheritdoc />
    public string LocalizationKey => "ModelRelationshipForIdenticalDataSetsError";
}
