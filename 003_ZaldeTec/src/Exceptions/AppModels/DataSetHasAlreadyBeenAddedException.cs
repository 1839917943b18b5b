using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.AppModels;

/// <summary>
/// Исключение, выбрасываемое, когда передаваемый датасет уже присутствует в приложении.
/// </summary>
public sealed class DataSetHasAlreadyBeenAddedException : BusinessException, ILocalizable
{
    /// <summary>
    /// Конструктор по умолчанию.
    /// </summary>
    public DataSetHasAlreadyBeenAddedException() { }

    /// <inheritdoc />
    public string LocalizationKey => "TheDataSetHasAlreadyBeenAdded";
}
