namespace ZaldeTec;

/// <summary>
/// Holds the resource keys for user messages, grouped by feature in nested static classes. Each key
/// reads "&lt;Group&gt;.&lt;Member&gt;" and is built with nameof, so renaming a class or member
/// changes the key string, and resource entries stored under the old string stop matching.
/// </summary>
public sealed class SharedResource
{
    /// <summary>
    /// Keys here read "AdminSecurityRule.&lt;Member&gt;". Patch and InvalidModifiers have identical
    /// summaries, but they are distinct keys and each needs its own resource entry.
    /// </summary>
    public static class AdminSecurityRule
    {
        /// <summary>
        /// Every group prefixes its keys with its own name and a dot. This keeps members with the
        /// same name apart: Created here is "AdminSecurityRule.Created", and in EmailReport it is
        /// "EmailReport.Created". The keys are const, so their values are copied into every
        /// referencing assembly at compile time, and a changed key reaches those assemblies only
        /// after they are rebuilt.
        /// </summary>
        private const string PREFIX = nameof(AdminSecurityRule) + ".";

        /// <summary>
        /// Правило безопасности для администрирования успешно создано.
        /// </summary>
        public const string Created = PREFIX + nameof(Created);

        /// <summary>
        /// Правило безопасности для администрирования успешно обновлено.
        /// </summary>
        public const string Updated = PREFIX + nameof(Updated);

        /// <summary>
        /// Правило безопасности для администрирования успешно удалено.
        /// </summary>
        public const string Deleted = PREFIX + nameof(Deleted);

        /// <summary>
        /// Модификаторы должны быть указаны корректно. Каждый модификатор должен обозначаться числом.
        /// </summary>
        public const string Patch = PREFIX + nameof(Patch);

        /// <summary>
        /// Модификаторы должны быть указаны корректно. Каждый модификатор должен обозначаться числом.
        /// </summary>
        public const string InvalidModifiers = PREFIX + nameof(InvalidModifiers);
    }

    /// <summary>
    /// Фоновый процесс
    /// </summary>
    public static class BackgroundProcess
    {
        /// <summary>
        /// Gives keys such as "BackgroundProcess.Failed". Several messages carry placeholders {0}
        /// and {1}. If they are filled with string.Format, passing fewer arguments than the highest
        /// index plus one throws FormatException, and extra arguments are ignored.
        /// </summary>
        private const string PREFIX = nameof(BackgroundProcess) + ".";

        /// <summary>
        /// Файл не найден
        /// </summary>
        public const string ArtefactNotFound = PREFIX + nameof(ArtefactNotFound);

        /// <summary>
        /// {0} задача завершилась с ошибкой
        /// </summary>
        public const string Failed = PREFIX + nameof(Failed);

        /// <summary>
        /// Задачи {0} выполнения не существует
        /// </summary>
        public const string JobIsNotExist = PREFIX + nameof(JobIsNotExist);

        /// <summary>
        /// Процесс еще не завершился с ошибкой
        /// </summary>
        public const string JobIsNotFailed = PREFIX + nameof(JobIsNotFailed);

        /// <summary>
        /// .Процесс {0} не завершился успешно.С кодом результата {1}.Проверьте файл журнала фонового сервиса
        /// </summary>
        public const string NotCompleteSuccessfully = PREFIX + nameof(NotCompleteSuccessfully);

        /// <summary>
        /// Фоновый процесс не найден
        /// </summary>
        public const string NotFound = PREFIX + nameof(NotFound);


        /// <summary>
        /// Фоновый процесс не найден
        /// </summary>
        public const string ProcessResultDetailsNotFound = PREFIX + nameof(ProcessResultDetailsNotFound);

        /// <summary>
        /// Операция не может быть выполнена
        /// </summary>
        public const string RejectOperation = PREFIX + nameof(RejectOperation);

        /// <summary>
        /// Подписка не найдена
        /// </summary>
        public const string SubscriptionNotFound = PREFIX + nameof(SubscriptionNotFound);

        /// <summary>
        /// Задача из процесса, не может быть перезапущена, т.к. привязана к процессу
        /// </summary>
        public const string TiedJob = PREFIX + nameof(TiedJob);

        /// <summary>
        /// Не удается определить пользователя
        /// </summary>
        public const string UnableIdentifyUser = PREFIX + nameof(UnableIdentifyUser);


        /// <summary>
        /// Не удалось запустить задачу. {0}. Повторите попытку позже или обратитесь к администратору
        /// </summary>
        public const string UnableStartJob = PREFIX + nameof(UnableStartJob);

        /// <summary>
        /// В данном статусе недоступна отмена. Задача уже завершилась
        /// </summary>
        public const string UnsuitableStatusJob = PREFIX + nameof(UnsuitableStatusJob);



        /// <summary>
        /// В процессе нет информации об файле
        /// </summary>
        public const string NotExistArtefactInfo = PREFIX + nameof(NotExistArtefactInfo);

        /// <summary>
        /// Успешно отменен
        /// </summary>
        public const string SuccessfullyCancelled = PREFIX + nameof(SuccessfullyCancelled);

        /// <summary>
        /// Успешно перезапущен
        /// </summary>
        public const string SuccessfullyRestarted = PREFIX + nameof(SuccessfullyRestarted);


        /// <summary>
        /// Выполнить операцию невозможно. Задача уже выполняется
        /// </summary>
        public const string NotSuccessfulOperation = PREFIX + nameof(NotSuccessfulOperation);



        /// <summary>
        /// Не удалось найти файл. Либо он не остался на хранении, либо не был сформирован при выполнении работы фонового процесса
        /// </summary>
        public const string FileNotFoundOrDefective = PREFIX + nameof(FileNotFoundOrDefective);

        /// <summary>
        /// Не удалось версию сохранить
        /// </summary>
        public const string UpdateFailed = PREFIX + nameof(UpdateFailed);
    }

    /// <summary>
    /// E-mail report messages. NotFound expects the report id as {0}, Expired expects three
    /// arguments and SendInfo expects four, {0} to {3}.
    /// </summary>
    public static class EmailReport
    {
        /// <summary>
        /// Gives keys such as "EmailReport.UsersCount". The summary on that key lists wordings for
        /// 1, 2, 5 and 11 users under this single key.
        /// </summary>
        private const string PREFIX = nameof(EmailReport) + ".";

        /// <summary>
        /// E-mail отчет успешно создан.
        /// </summary>
        public const string Created = PREFIX + nameof(Created);

        /// <summary>
        /// E-mail отчет успешно обновлен.
        /// </summary>
        public const string Updated = PREFIX + nameof(Updated);

        /// <summary>
        /// E-mail отчет успешно удален.
        /// </summary>
        public const string Deleted = PREFIX + nameof(Deleted);



        /// <summary>
        /// E-mail отчет с id = {0} не найден.
        /// </summary>
        public const string NotFound = PREFIX + nameof(NotFound);

        /// <summary>
        /// Ошибка при рассылке e-mail отчета
        /// </summary>
        public const string Error = PREFIX + nameof(Error);

        /// <summary>
        /// Доступ сотруднику с e-mail: {0} к отчету "{1}" ограничен. Срок действия ссылки истек.{2}
        /// </summary>
        public const string Expired = PREFIX + nameof(Expired);

        /// <summary>
        /// Отчёт в формате PDF "{0}" успешно сформирован.
        /// </summary>
        public const string PdfCreated = PREFIX + nameof(PdfCreated);

        /// <summary>
        /// Отчёт "{0}" от {1}{2} разослан по {3}.
        /// </summary>
        public const string SendInfo = PREFIX + nameof(SendInfo);

        /// <summary>
        /// Отправляется...
        /// </summary>
        public const string SendingStatus = PREFIX + nameof(SendingStatus);

        /// <summary>
        /// Успешно
        /// </summary>
        public const string Success = PREFIX + nameof(Success);

        /// <summary>
        /// 1 пользователю",11 пользователям",2 пользователям",5 пользователям
        /// </summary>
        public const string UsersCount = PREFIX + nameof(UsersCount);
    }

    /// <summary>
    /// GeoServer messages. TypeImmutable takes the layer, the type it was created with and the new
    /// type as {0}, {1} and {2}.
    /// </summary>
    public static class GeoServer
    {
        /// <summary>
        /// Gives keys such as "GeoServer.TypeImmutable". UserConnector has a member of the same
        /// name, which resolves to "UserConnector.TypeImmutable", so the two messages are kept in
        /// separate entries.
        /// </summary>
        private const string PREFIX = nameof(GeoServer) + ".";

        /// <summary>
        /// Неизвестный тип GeoServer: «{0}»
        /// </summary>
        public const string UnknownGeoServerType = PREFIX + nameof(UnknownGeoServerType);


        /// <summary>
        /// Параметры GeoServer успешно обновлены
        /// </summary>
        public const string Updating = PREFIX + nameof(Updating);

        /// <summary>
        /// Нельзя менять тип GeoServer для слоя «{0}». Создан «{1}», новый тип «{2}»
        /// </summary>
        public const string TypeImmutable = PREFIX + nameof(TypeImmutable);

        /// <summary>
        /// Не удалось установить соединение с GeoServer по адресу: «{0}». Проверьте правильность введенных данных.
        /// </summary>
        public const string NoConnection = PREFIX + nameof(NoConnection);

        /// <summary>
        /// Параметры GeoServer не определены. Для установления соединения меняеите параметры в системных настройках.
        /// </summary>
        public const string GeoServerSettingNotFound = PREFIX + nameof(GeoServerSettingNotFound);

        /// <summary>
        /// Параметры GeoServer не определены. Для установления соединения меняеите параметры в системных настройках.
        /// </summary>
        public const string GeoServerNotFound = PREFIX + nameof(GeoServerNotFound);

        /// <summary>
        /// These keys have no summary, but they still resolve to "GeoServer.Deleted",
        /// "GeoServer.Created", "GeoServer.AccessDenied" and "GeoServer.UnknownAuthType". Each
        /// needs its own resource entry apart from the Created and Deleted of other groups.
        /// </summary>
        public const string Deleted = PREFIX + nameof(Deleted);
        public const string Created = PREFIX + nameof(Created);
        public const string AccessDenied = PREFIX + nameof(AccessDenied);
        public const string UnknownAuthType = PREFIX + nameof(UnknownAuthType);

        /// <summary>
        /// В доступе отказано. Необходимо указать пароль GeoServer
        /// </summary>
        public const string Unauthorized = PREFIX + nameof(Unauthorized);

        /// <summary>
        /// Не удается будет выполнить запрос к GeoServer
        /// </summary>
        public const string ErrorRequest = PREFIX + nameof(ErrorRequest);

        /// <summary>
        /// Неизвестный тип {0}
        /// </summary>
        public const string LayerResourceTypeNotImplementedException = PREFIX + nameof(LayerResourceTypeNotImplementedException);

        /// <summary>
        /// «UniqueName» у GeoServerLayer не может быть равно null. Id=«{0}», Type=«{1}».
        /// </summary>
        public const string NullableLayerResourceTypeException = PREFIX + nameof(NullableLayerResourceTypeException);

        /// <summary>
        /// Для введённых данных недостаточно прав в GeoServer
        /// </summary>
        public const string Forbidden = PREFIX + nameof(Forbidden);

        /// <summary>
        /// Неизвестный тип web-сервиса: «{0}».
        /// </summary>
        public const string UnknownWebServiceType = PREFIX + nameof(UnknownWebServiceType);

        /// <summary>
        /// Тип web-сервиса «{0}» не поддерживается GeoServer.
        /// </summary>
        public const string NotSupportedWebServiceType = PREFIX + nameof(NotSupportedWebServiceType);
    }

    /// <summary>
    /// License rule messages, with the same Created, Updated and Deleted members as several other
    /// groups.
    /// </summary>
    public static class LicenseRule
    {
        /// <summary>
        /// Gives keys such as "LicenseRule.Created". The member name LicenseRuleNotFound repeats
        /// the group name, so its key is "LicenseRule.LicenseRuleNotFound".
        /// </summary>
        private const string PREFIX = nameof(LicenseRule) + ".";

        /// <summary>
        /// Правило по лицензии успешно создано.
        /// </summary>
        public const string Created = PREFIX + nameof(Created);

        /// <summary>
        /// Правило по лицензии успешно обновлено.
        /// </summary>
        public const string Updated = PREFIX + nameof(Updated);

        /// <summary>
        /// Правило по лицензии успешно удалено.
        /// </summary>
        public const string Deleted = PREFIX + nameof(Deleted);

        /// <summary>
        /// Правило по лицензии с таким Id не найдено.
        /// </summary>
        public const string LicenseRuleNotFound = PREFIX + nameof(LicenseRuleNotFound);
    }

    /// <summary>
    /// Log archiving and storage forecast messages. Several of them count days, files or records
    /// through placeholders.
    /// </summary>
    public static class LogStorage
    {
        /// <summary>
        /// Gives keys such as "LogStorage.BatchRollback", whose message takes the batch as {0} and
        /// further detail as {1}.
        /// </summary>
        private const string PREFIX = nameof(LogStorage) + ".";

        /// <summary>
        /// Не удалось определить прогноз
        /// </summary>
        public const string FailedGetForecast = PREFIX + nameof(FailedGetForecast);

        /// <summary>
        /// These keys have no summary, for example "LogStorage.StorageOverflow" and
        /// "LogStorage.OverflowTitleInfo". Any placeholders they expect appear only in the resource
        /// text.
        /// </summary>
        public const string LogStorageTypeUndefined = PREFIX + nameof(LogStorageTypeUndefined);
        public const string StorageCloseToOverflow = PREFIX + nameof(StorageCloseToOverflow);
        public const string StorageCloseToOverflowForecast = PREFIX + nameof(StorageCloseToOverflowForecast);
        public const string StorageOverflow = PREFIX + nameof(StorageOverflow);
        public const string OverflowTitleInfo = PREFIX + nameof(OverflowTitleInfo);
        public const string ArchivedRecordsInSecurityRules = PREFIX + nameof(ArchivedRecordsInSecurityRules);

        /// <summary>
        /// Не удалось скопировать файл лога {0} в хранилище: {1}
        /// </summary>
        public const string ErrorWhileArchivingCef = PREFIX + nameof(ErrorWhileArchivingCef);

        /// <summary>
        /// Ошибка при архивации таблиц журналов
        /// </summary>
        public const string ErrorWhileArchivingTables = PREFIX + nameof(ErrorWhileArchivingTables);

        /// <summary>
        /// В течение последних {0} дней архивировано {1} файлов журналов
        /// </summary>
        public const string ArchivedCountFilesForTheLastLogsLifetime = PREFIX + nameof(ArchivedCountFilesForTheLastLogsLifetime);

        /// <summary>
        /// Была архивирована КМР лога в CEF и удалена в объеме становит: {0} записей
        /// </summary>
        public const string CountOfExportedLogRecords = PREFIX + nameof(CountOfExportedLogRecords);

        /// <summary>
        /// Resolve to "LogStorage.DataSampleTooSmall" and "LogStorage.DataSampleNotSuit", with no
        /// summary here.
        /// </summary>
        public const string DataSampleTooSmall = PREFIX + nameof(DataSampleTooSmall);
        public const string DataSampleNotSuit = PREFIX + nameof(DataSampleNotSuit);

        /// <summary>
        /// Не удалось добавить запись в историю
        /// </summary>
        public const string ErrorCreatingHistoryItemLog = PREFIX + nameof(ErrorCreatingHistoryItemLog);

        /// <summary>
        /// Resolves to "LogStorage.ErrorGettingOverflowTime", with no summary here.
        /// </summary>
        public const string ErrorGettingOverflowTime = PREFIX + nameof(ErrorGettingOverflowTime);

        /// <summary>
        /// Не удалось сохранить текущий прогноз
        /// </summary>
        public const string ErrorSaveCurrentPoint = PREFIX + nameof(ErrorSaveCurrentPoint);

        /// <summary>
        /// В течение последних {0} дней архивировано {1} записей, из которых удалено {2} записей
        /// </summary>
        public const string ArchivedRecordsForTheLastDays = PREFIX + nameof(ArchivedRecordsForTheLastDays);

        /// <summary>
        /// Resolves to "LogStorage.UnableObtainMaximumSize", with no summary here.
        /// </summary>
        public const string UnableObtainMaximumSize = PREFIX + nameof(UnableObtainMaximumSize);

        /// <summary>
        /// Запись аудита записей архивированно и удаленно началась, подгружено {0} записей
        /// </summary>
        public const string AuditRecordsArchivedAndDeletedStarted = PREFIX + nameof(AuditRecordsArchivedAndDeletedStarted);

        /// <summary>
        /// Запись аудит события  записей архивированно и удаленно началась, подгружено {0} записей
        /// </summary>
        public const string EventAuditRecordsArchivedAndDeletedStarted = PREFIX + nameof(EventAuditRecordsArchivedAndDeletedStarted);

        /// <summary>
        /// Запись аудита запросов к API записей архивированно и удаленно началась, подгружено {0} записей
        /// </summary>
        public const string ApiAuditRecordsArchivedAndDeletedStarted = PREFIX + nameof(ApiAuditRecordsArchivedAndDeletedStarted);

        /// <summary>
        /// Запись аудита безопасности записей архивированно и удаленно началась, подгружено {0} записей
        /// </summary>
        public const string SecurityAuditRecordsArchivedAndDeletedStarted = PREFIX + nameof(SecurityAuditRecordsArchivedAndDeletedStarted);

        /// <summary>
        /// Пакет записей {0} начал архивироваться
        /// </summary>
        public const string BatchStarted = PREFIX + nameof(BatchStarted);

        /// <summary>
        /// Пакет записей {0} успешно архивировался
        /// </summary>
        public const string BatchArchived = PREFIX + nameof(BatchArchived);

        /// <summary>
        /// Пакет записей {0} успешно удален
        /// </summary>
        public const string BatchDeleted = PREFIX + nameof(BatchDeleted);

        /// <summary>
        /// Не удалось архивировать пакет записей {0}.{1}
        /// </summary>
        public const string BatchRollback = PREFIX + nameof(BatchRollback);

        /// <summary>
        /// Запись аудита записей архивировано и удалено {0} записей
        /// </summary>
        public const string AuditRecordsArchivedAndDeletedTotal = PREFIX + nameof(AuditRecordsArchivedAndDeletedTotal);

        /// <summary>
        /// Запись аудита события записей архивировано и удалено {0} записей
        /// </summary>
        public const string EventAuditRecordsArchivedAndDeletedTotal = PREFIX + nameof(EventAuditRecordsArchivedAndDeletedTotal);

        /// <summary>
        /// Запись аудита запросов к API записей архивировано и удалено {0} записей
        /// </summary>
        public const string ApiAuditRecordsArchivedAndDeletedTotal = PREFIX + nameof(ApiAuditRecordsArchivedAndDeletedTotal);

        /// <summary>
        /// Запись аудита безопасности записей архивировано и удалено {0} записей
        /// </summary>
        public const string SecurityAuditRecordsArchivedAndDeletedTotal = PREFIX + nameof(SecurityAuditRecordsArchivedAndDeletedTotal);
    }

    public static class SecurityRule
    {
        private const string PREFIX = nameof(SecurityRule) + ".";

        public const string IncorrectAllowOperationTypeForResourceType = PREFIX;
        public const string IncorrectResourceFilter = PREFIX;
        public const string IncorrectUserFilter = PREFIX;
    }

    /// <summary>
    /// Useful link messages, covering only create, update and delete.
    /// </summary>
    public static class UsefulLink
    {
        /// <summary>
        /// Gives "UsefulLink.Created", "UsefulLink.Updated" and "UsefulLink.Deleted".
        /// </summary>
        private const string PREFIX = nameof(UsefulLink) + ".";

        /// <summary>
        /// Полезная ссылка успешно создана.
        /// </summary>
        public const string Created = PREFIX + nameof(Created);

        /// <summary>
        /// Полезная ссылка успешно обновлена.
        /// </summary>
        public const string Updated = PREFIX + nameof(Updated);

        /// <summary>
        /// Полезная ссылка успешно удалена.
        /// </summary>
        public const string Deleted = PREFIX + nameof(Deleted);
    }

    /// <summary>
    /// Connector messages. TypeImmutable takes the connector, the type it was created with and the
    /// new type as {0}, {1} and {2}.
    /// </summary>
    public static class UserConnector
    {
        /// <summary>
        /// Gives "UserConnector.TypeImmutable", which is distinct from "GeoServer.TypeImmutable".
        /// </summary>
        private const string PREFIX = nameof(UserConnector) + ".";

        /// <summary>
        /// Нельзя менять тип для коннектора «{0}». Создан — «{1}», новый тип — «{2}».
        /// </summary>
        public const string TypeImmutable = PREFIX + nameof(TypeImmutable);
    }

    /// <summary>
    /// Visualization messages. AddApplication and RemoveApplication take the application name as
    /// {0}.
    /// </summary>
    public static class Visualization
    {
        /// <summary>
        /// Gives keys such as "Visualization.AddApplication".
        /// </summary>
        private const string PREFIX = nameof(Visualization) + ".";

        /// <summary>
        /// Приложение «{0}» успешно добавленно
        /// </summary>
        public const string AddApplication = PREFIX + nameof(AddApplication);

        /// <summary>
        /// Приложение «{0}» успешно удалено
        /// </summary>
        public const string RemoveApplication = PREFIX + nameof(RemoveApplication);

        /// <summary>
        /// Визуализация успешно создана.
        /// </summary>
        public const string Created = PREFIX + nameof(Created);

        /// <summary>
        /// Визуализация успешно обновлена.
        /// </summary>
        public const string Updated = PREFIX + nameof(Updated);

        /// <summary>
        /// Визуализация успешно удалена.
        /// </summary>
        public const string Deleted = PREFIX + nameof(Deleted);
    }
}
