using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.DataSet;

/// <summary>
/// Исключение, выбрасываемое при попытке модификации DataSet, который нельзя модифицировать (данные удалены или процессы выполняются).
/// </summary>
public sealed class NotModifyDataSetException : BusinessException
{
    /// <summary>
    /// Конструктор по умолчанию.
    /// </summary>
    public NotModifyDataSetException() { }

    /// <summary>
    /// Конструктор с сообщением об ошибке.
    /// </summary>
    public NotModifyDataSetException(string? message) : base(message) { }

    /// <summary>
    /// Конструктор с сообщением об ошибке и внутренним исключением.
    /// </summary>
    public NotModifyDataSetException(string? message, Exception? inner) : base(message, inner) { }
}
