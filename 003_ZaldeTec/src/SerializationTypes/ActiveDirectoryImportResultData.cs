namespace ZaldeTec.SerializationTypes;

/// <summary>
/// Итог импорта пользователей и групп из Active Directory (LDAP): счётчики и ошибки, накопленные
/// по всем коннекторам.
/// </summary>
public sealed class ActiveDirectoryImportResultData
{
    /// <summary>
    /// Состояние импорта по набору коннекторов.
    /// </summary>
    public CollectionActiveDirectoryImportStatus ActiveDirectoryImportStatus { get; set; }

    /// <summary>
    /// Число пользователей, по которым был получен результат импорта (в том числе неудачный).
    /// </summary>
    public int TotalImportedUsersCount { get; set; }

    /// <summary>
    /// Число пользователей, добавленных впервые.
    /// </summary>
    public int SuccessfullyImportedUsersCount { get; set; }

    /// <summary>
    /// Число обновлённых пользователей.
    /// </summary>
    public int SuccessfullyModifiedUsersCount { get; set; }

    /// <summary>
    /// Ошибки импорта: ключ — "Error with import user|group = {name}", значение — сообщения ошибок.
    /// </summary>
    public Dictionary<string, string> UserImportErrors { get; set; } = new();

    /// <summary>
    /// Есть ли ошибки импорта.
    /// </summary>
    public bool HasErrors => UserImportErrors.Count > 0;

    /// <summary>
    /// Ошибки импорта.
    /// </summary>
    public IReadOnlyDictionary<string, string> FailedItems => UserImportErrors;

    /// <summary>
    /// Добавляет ошибки другого импорта; ошибка с уже имеющимся ключом заменяет прежнюю.
    /// </summary>
    public void SetFailures(IReadOnlyDictionary<string, string> failures)
    {
        foreach (var (key, value) in failures)
        {
            UserImportErrors[key] = value;
        }
    }
}
