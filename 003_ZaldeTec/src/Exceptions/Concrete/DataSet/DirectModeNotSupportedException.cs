using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.DataSet;

/// <summary>
/// Исключение при попытке создания DataSet с неподдерживаемым типом подключения
/// </summary>
public sealed class DirectModeNotSupportedException : LocalizedBusinessException
{
    /// <summary>
    /// Тип источника данных
    /// </summary>
    public DataSourceType DataSourceType { get; }

    /// <summary>
    /// Ключ для локализации сообщения об ошибке
    /// </summary>
    protected override string ResourceKey => "DirectModeNotSupportedType";

    /// <summary>
    /// Конструктор исключения
    /// </summary>
    /// <param name="localizer">Локализатор ресурсов</param>
    /// <param name="dataSourceType">Тип источника данных</param>
    public DirectModeNotSupportedException(
        IStringLocalizer<SharedResource> localizer,
        DataSourceType dataSourceType)
        : base(localizer)
    {
        // GenerateErrorMessage passes this value's enum name as the first argument of the
        // DirectModeNotSupportedType resource, so the localized text names the rejected source
        // type.
        DataSourceType = dataSourceType;
    }

    /// <summary>
    /// Формирует локализованное сообщение об ошибке
    /// </summary>
    protected override string GenerateErrorMessage() => Localizer[ResourceKey, DataSourceType.ToString()];
}
