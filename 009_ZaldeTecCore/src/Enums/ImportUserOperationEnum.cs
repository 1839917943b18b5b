namespace ZaldeTec.Core.Enums;

/// <summary>
/// Определяет методы операции делегата
/// </summary>
public enum ImportUserOperationEnum
{
    /// <summary>
    /// Операция импорта пользователя
    /// </summary>
    DoImportEvvivioUser = 1,
    /// <summary>
    /// Операция импорта группы пользователей
    /// </summary>
    DoImportGroupUser = 2,
    /// <summary>
    /// Операция импорта логинов пользователей
    /// </summary>
    DoImportLogin = 3,
    /// <summary>
    /// Операция импорта claim'ов
    /// </summary>
    DoImportAuthClaim = 4,
    /// <summary>
    /// Операция импорта иерархии пользователей
    /// </summary>
    DoImportExternalHierarchy = 5,
    /// <summary>
    /// Операция импорта имен пользователей
    /// </summary>
    DoImportExternalName = 6,
    /// <summary>
    /// Операция синхронизации подразделений пользователей
    /// </summary>
    DoImportUserPersonalDirectory = 7,
    /// <summary>
    /// Операция синхронизации ссылочных справочников пользователей
    /// </summary>
    DoImportReferencesConnector = 8,
    /// <summary>
    /// Операция активации нового пользователя
    /// </summary>
    DoImportActivateUser = 9
}
