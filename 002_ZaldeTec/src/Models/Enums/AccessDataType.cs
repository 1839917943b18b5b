using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums;

/// <summary>
/// Тип данных, к которым открыт доступ. Данные - могут быть как таблицы, так и ресурсы, которые в
/// последующем будут создавать графы.
/// </summary>
public enum AccessDataType
{
    /// <summary>
    /// Чтение.
    /// </summary>
    Read = 1,

    /// <summary>
    /// Чтение и запись.
    /// </summary>
    ReadAndWrite = 2,

    /// <summary>
    /// Выгрузка для Power BI (значение по умолчанию данных, импортированных из файла экспорта приложения без этого ключа).
    /// </summary>
    PowerBIExport = 3
}
