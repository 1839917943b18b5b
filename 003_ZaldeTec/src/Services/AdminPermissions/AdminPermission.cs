namespace ZaldeTec.Services.AdminPermissions;

/// <summary>
/// Права доступа
/// </summary>
public enum AdminPermission
{

        /// <summary>
        /// Право создавать пользователей
        /// </summary>
        UsersCreate = 0,

        /// <summary>
        /// Право просматривать пользователей
        /// </summary>
        UsersRead,

        /// <summary>
        /// Право редактировать пользователей
        /// </summary>
        UsersUpdate,

        /// <summary>
        /// Право удалять пользователей
        /// </summary>
        UsersDelete,

        /// <summary>
        /// Право создавать группы пользователей
        /// </summary>
        GroupsCreate,

        /// <summary>
        /// Право просматривать группы пользователей
        /// </summary>
        GroupsRead,

        /// <summary>
        /// Право редактировать группы пользователей
        /// </summary>
        GroupsUpdate,

        /// <summary>
        /// Право удалять группы пользователей
        /// </summary>
        GroupsDelete,

        /// <summary>
        /// Право создавать лицензии
        /// </summary>
        LicensesCreate,

        /// <summary>
        /// Право просматривать лицензии
        /// </summary>
        LicensesRead,

        /// <summary>
        /// Право создавать Pro лицензии
        /// </summary>
        LicensesProCreate,

        /// <summary>
        /// Право просматривать Pro лицензии
        /// </summary>
        LicensesProRead,

        /// <summary>
        /// Право редактировать Pro лицензии
        /// </summary>
        LicensesProUpdate,

        /// <summary>
        /// Право создавать базовые лицензии
        /// </summary>
        LicensesBaseCreate,

        /// <summary>
        /// Право просматривать базовые лицензии
        /// </summary>
        LicensesBaseRead,

        /// <summary>
        /// Право редактировать базовые лицензии
        /// </summary>
        LicensesBaseUpdate,

        /// <summary>
        /// Право создавать каталоги
        /// </summary>
        DirectoryManagementCreate,

        /// <summary>
        /// Право просматривать каталоги
        /// </summary>
        DirectoryManagementRead,

        /// <summary>
        /// Право редактировать каталоги
        /// </summary>
        DirectoryManagementUpdate,

        /// <summary>
        /// Право удалять каталоги
        /// </summary>
        DirectoryManagementDelete,

        /// <summary>
        /// Право создавать функциональность совместного доступа администратора
        /// </summary>
        SharedCreate,

        /// <summary>
        /// Право просматривать функциональность совместного доступа администратора
        /// </summary>
        SharedRead,

        /// <summary>
        /// Право редактировать функциональность совместного доступа администратора
        /// </summary>
        SharedUpdate,

        /// <summary>
        /// Право удалять функциональность совместного доступа администратора
        /// </summary>
        SharedDelete,

        /// <summary>
        /// Право просматривать журнал событий
        /// </summary>
        LogsRead,

        /// <summary>
        /// Право просматривать настройки
        /// </summary>
        SettingsRead,

        /// <summary>
        /// Право редактировать настройки
        /// </summary>
        SettingsUpdate,

        /// <summary>
        /// Право создавать правила безопасности для пользователей
        /// </summary>
        SecurityRulesCreate,

        /// <summary>
        /// Право просматривать правила безопасности для пользователей
        /// </summary>
        SecurityRulesRead,

        /// <summary>
        /// Право редактировать правила безопасности для пользователей
        /// </summary>
        SecurityRulesUpdate,

        /// <summary>
        /// Право удалять правила безопасности для пользователей
        /// </summary>
        SecurityRulesDelete,

        /// <summary>
        /// Право создавать правила безопасности для администраторов
        /// </summary>
        AdminSecurityRulesCreate,

        /// <summary>
        /// Право просматривать правила безопасности для администраторов
        /// </summary>
        AdminSecurityRulesRead,

        /// <summary>
        /// Право редактировать правила безопасности для администраторов
        /// </summary>
        AdminSecurityRulesUpdate,

        /// <summary>
        /// Право удалять правила безопасности для администраторов
        /// </summary>
        AdminSecurityRulesDelete,

        /// <summary>
        /// Право просматривать аудит моделей
        /// </summary>
        ModifiersAuditRead,

        /// <summary>
        /// Право создавать исключения RLS
        /// </summary>
        RlsOmitCreate,

        /// <summary>
        /// Право просматривать исключения RLS
        /// </summary>
        RlsOmitRead,

        /// <summary>
        /// Право редактировать исключения RLS
        /// </summary>
        RlsOmitUpdate,

        /// <summary>
        /// Право удалять исключения RLS
        /// </summary>
        RlsOmitDelete,

        /// <summary>
        /// Право создавать пользовательский коннектор
        /// </summary>
        UserConnectorCreate,

        /// <summary>
        /// Право просматривать пользовательский коннектор
        /// </summary>
        UserConnectorRead,

        /// <summary>
        /// Право редактировать пользовательский коннектор
        /// </summary>
        UserConnectorUpdate,

        /// <summary>
        /// Право удалять пользовательский коннектор
        /// </summary>
        UserConnectorDelete,

        /// <summary>
        /// Право создавать сервисные ссылки
        /// </summary>
        UsefulLinksCreate,

        /// <summary>
        /// Право просматривать сервисные ссылки
        /// </summary>
        UsefulLinksRead,

        /// <summary>
        /// Право редактировать сервисные ссылки
        /// </summary>
        UsefulLinksUpdate,

        /// <summary>
        /// Право удалять сервисные ссылки
        /// </summary>
        UsefulLinksDelete,

        /// <summary>
        /// Право создавать рассылки
        /// </summary>
        EmailReportsCreate,

        /// <summary>
        /// Право просматривать рассылки
        /// </summary>
        EmailReportsRead,

        /// <summary>
        /// Право редактировать рассылки
        /// </summary>
        EmailReportsUpdate,

        /// <summary>
        /// Право удалять рассылки
        /// </summary>
        EmailReportsDelete,

        /// <summary>
        /// Право создавать правила лицензирования пользователей.
        /// </summary>
        LicensesRulesCreate,

        /// <summary>
        /// Право просматривать правила лицензирования пользователей.
        /// </summary>
        LicensesRulesRead,

        /// <summary>
        /// Право редактировать правила лицензирования пользователей.
        /// </summary>
        LicensesRulesUpdate,

        /// <summary>
        /// Право удалять правила лицензирования пользователей.
        /// </summary>
        LicensesRulesDelete,

        /// <summary>
        /// Право просматривать приложения
        /// </summary>
        ApplicationsRead,

        /// <summary>
        /// Право редактировать приложения
        /// </summary>
        ApplicationsUpdate,

        /// <summary>
        /// Право удалять приложения
        /// </summary>
        ApplicationsDelete,

        /// <summary>
        /// Право на создание серверов gis
        /// </summary>
        GeoServersCreate,

        /// <summary>
        /// Право на чтение серверов gis
        /// </summary>
        GeoServersRead,

        /// <summary>
        /// Право на изменение серверов gis
        /// </summary>
        GeoServersUpdate,

        /// <summary>
        /// Право на удаление серверов gis
        /// </summary>
        GeoServersDelete,
        /// <summary>
        /// Право на создание доступа к специальному API
        /// </summary>
        SpecialAPICreate,
        
        /// <summary>
        /// Право на создание оформлений
        /// </summary>
        ThemesCreate,
        /// <summary>
        /// Право на просмотр оформлений
        /// </summary>
        ThemesRead,
        /// <summary>
        /// Право на обновление оформлений
        /// </summary>
        ThemesUpdate,
        /// <summary>
        /// Право на удаление оформлений
        /// </summary>
        ThemesDelete,
        
        /// <summary>
        /// Право на создание экспериментальных функций
        /// </summary>
        ExperimentalFeaturesCreate,
}
