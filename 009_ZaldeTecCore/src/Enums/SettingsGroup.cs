namespace ZaldeTec.Core.Enums;

/// <summary>
/// Values are implicit from ldap at 0: cartography is 5, useful 8 and backgroundprocess 13.
/// Inserting a group mid-list renumbers every group after it.
/// </summary>
public enum SettingsGroup
{
    ldap = 0,

    /// <summary>
    /// Расписание синхронизации
    /// </summary>
    adusersimport,

    passwordpolicy,

    /// <summary>
    /// Пороговые значения записей журнала аудита
    /// </summary>
    securitylogs,

    adlogin,

    /// <summary>
    /// Настройки "Картографии"
    /// </summary>
    cartography,

    /// <summary>
    /// Некорректный вход
    /// </summary>
    failedaccess,

    /// <summary>
    /// Управление продолжительностью токена доступа
    /// </summary>
    tokenlifetime,

    /// <summary>
    /// Общие настройки приложения
    /// </summary>
    useful,

    /// <summary>
    /// Настройки подключения к сервису ChatGPT
    /// </summary>
    gpt,

    /// <summary>
    /// Настройки SMTP-сервера
    /// </summary>
    smtp,

    /// <summary>
    /// Настройки размера окна загрузки
    /// </summary>
    loadwindowsize,

    /// <summary>
    /// Настройки страницы входа в систему
    /// </summary>
    loginpage,

    /// <summary>
    /// Настройки планировщика фоновых процессов
    /// </summary>
    backgroundprocess
}
