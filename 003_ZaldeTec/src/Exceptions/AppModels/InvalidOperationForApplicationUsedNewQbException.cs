using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.AppModels;

/// <summary>
/// Исключение, выбрасываемое, когда попытались повлиять на приложение которое использует новый Query Builder
/// </summary>
public sealed class InvalidOperationForApplicationUsedNewQbException : BusinessException, ILocalizable
{
    /// <summary>
    /// Конструктор по умолчанию.
    /// </summary>
    public InvalidOperationForApplicationUsedNewQbException() { }

    /// <summary>
    /// Конструктор с сообщением
    /// </summary>
    public InvalidOperationForApplicationUsedNewQbException(string message) : base(message) { }

    /// <summary>
    /// Конструктор с сообщением и внутренним исключением.
    /// </summary>
    public InvalidOperationForApplicationUsedNewQbException(string message, Exception inner) : base(message, inner) { }

    /// <inheritdoc />
    public string LocalizationKey => "InvalidOperationForApplicationUsedNewQb";
}
