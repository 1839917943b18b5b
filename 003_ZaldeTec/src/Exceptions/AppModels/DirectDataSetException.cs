using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.AppModels;

/// <summary>
/// Исключение, выбрасываемое, когда выполняется операция добавления в приложение напрямую
/// </summary>
public sealed class DirectDataSetException : BusinessException, ILocalizable
{
    /// <summary>
    /// Конструктор по умолчанию.
    /// </summary>
    public DirectDataSetException() { }

    /// <summary>
    /// Конструктор с сообщением
    /// </summary>
    public DirectDataSetException(string message) : base(message) { }

    /// <summary>
    /// Конструктор с сообщением и внутренним исключением.
    /// </summary>
    public DirectDataSetException(string message, Exception inner) : base(message, inner) { }

    /// <inheritdoc />
    public string LocalizationKey => "DirectDataSetError";
}
