using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.AppModels;

/// <summary>
/// Исключение, выбрасываемое, когда датасет не находится в Хранилище данных
/// </summary>
public class DatasetIsNotInDwhException : IdentifiableBusinessEntityException<int>, ILocalizable
{
    /// <summary>
    /// This class is not sealed, so a subclass inherits the fixed DatasetIsNotInDwh key. The
    /// property is not virtual and cannot be overridden.
    /// </summary>
    public DatasetIsNotInDwhException(int id) : base(id) { }

    public DatasetIsNotInDwhException(string message, int id) : base(message, id) { }

    public DatasetIsNotInDwhException(string message, Exception inner, int id) : base(message, inner, id) { }

    /// <inheritdoc />
    public string LocalizationKey => "DatasetIsNotInDwh";
}
