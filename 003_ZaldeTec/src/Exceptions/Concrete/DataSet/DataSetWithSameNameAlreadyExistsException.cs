using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.DataSet;

/// <summary>
/// Исключение, выбрасываемое при попытке создания нового DataSet, когда DataSet с таким именем уже существует.
/// </summary>
public class DataSetWithSameNameAlreadyExistsException : BusinessException
{
    /// <summary>
    /// Конструктор по умолчанию.
    /// </summary>
    public DataSetWithSameNameAlreadyExistsException() { }

    /// <summary>
    /// Конструктор с сообщением об ошибке.
    /// </summary>
    public DataSetWithSameNameAlreadyExistsException(string? message) : base(message) { }

    /// <summary>
    /// Конструктор с сообщением об ошибке и внутренним исключением.
    /// </summary>
    public DataSetWithSameNameAlreadyExistsException(string? message, Exception? inner) : base(message, inner) { }
}
