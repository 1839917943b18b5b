using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.AppModels;

/// <summary>
/// Исключение, выбрасываемое, когда все датасеты нельзя добавить вместе (из разных источников данных).
/// </summary>
public class DifferentDataSourcesException : BusinessException, ILocalizable
{
    /// <summary>
    /// Конструктор по умолчанию.
    /// </summary>
    public DifferentDataSourcesException() { }

    /// <summary>
    /// Конструктор с сообщением
    /// </summary>
    public DifferentDataSourcesException(string message) : base(message) { }

    /// <summary>
    /// Конструктор с сообщением и внутренним исключением.
    /// </summary>
    public DifferentDataSourcesException(string message, Exception inner) : base(message, inner) { }

    /// <inheritdoc />
    public string LocalizationKey => "DifferentDataSourcesError";
}
