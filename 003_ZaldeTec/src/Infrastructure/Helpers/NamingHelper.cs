/*
 * Builds and parses names used across the application: unique copy names, deduplicated field
 * names, enum descriptions, placeholder patterns, SQL aliases, temp and access table names,
 * calendar names and directory display names. Calendar full names take the form
 * {applicationId}_calendar_{displayName}. GetCalendarFullName and GetFullCalendarName build them,
 * and GetDataSetDisplayName, ReplaceAppIdInCalendarFullName and GetApplicationIdFromCalendarName
 * take them apart, so all of these depend on CalendarPrefix staying the same.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Exceptions.Concrete;
using System.ComponentModel;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Directory = ZaldeTec.Database.Entities.Directory;

namespace ZaldeTec.Infrastructure.Helpers;

public static partial class NamingHelper
{
    /// <summary>
    /// Separator between the application id and the display name in calendar full names.
    /// </summary>
    private const string CalendarPrefix = "_calendar_";
    private const string AccessTablePrefix = "section_access_table_";
    private const string TempTableSuffix = "_tmp";

    /// <summary>
     /// Получить название копии для указанной сущности
     /// </summary>
     /// <param name="nameToCopy">Название сущности</param>
     /// <param name="existedNames">Множество со всеми именами сущностей</param>
    public static string GetNameToCopy(string nameToCopy, IEnumerable<string> existedNames)
    {
        nameToCopy = nameToCopy.Trim();

        // A number is always added, even when the plain name is free: "Report" gives "Report (1)",
        // or "Report (2)" if "Report (1)" already exists. The comparison uses the trimmed name.
        string copy = nameToCopy + " (1)";
        int i = 2;

        while (existedNames.Contains(copy))
        {
            copy = $"{nameToCopy} ({i})";
            i++;
        }

        return copy;
    }

    /// <summary>
    ///     Получить имя для сущности, которая планируется к копированию по предоставленному имени сущности источника.
    /// </summary>
    /// <param name="sourceName">Имя (название) сущности-источника.</param>
    /// <param name="existedNames">Существующие имена сущностей, с ними осуществляется сверка.</param>
    public static string GetNameToCopyPreview(string sourceName, IReadOnlyList<string> existedNames)
    {
        sourceName = sourceName.Trim();

        var copyingNameInProgress = sourceName;
        var iteration = 1;

        // Unlike GetNameToCopy, the source name itself is returned when it is not taken. Otherwise
        // numbering starts at (1), so "Report", with "Report" and "Report (1)" both existing,
        // gives "Report (2)".
        var isNameExist = existedNames.Contains(copyingNameInProgress);
        while (isNameExist)
        {
            copyingNameInProgress = $"{sourceName} ({iteration})";
            iteration++;

            isNameExist = existedNames.Contains(copyingNameInProgress);
        }

        return copyingNameInProgress;
    }

    /// <summary>
    /// Получить имена полей в которых нет повторений и заменить повторения на значения вида "text(1)"
    /// </summary>
    /// <param name="originalFieldNames">Список первоначальных имен полей</param>
    public static IEnumerable<string> ResolveFieldsNamesDuplicates(IEnumerable<string> originalFieldNames)
    {
        // Builds the result as a set, where a repeated name gets the first free suffix with no
        // space before it. A suffixed name can itself clash later, so ["a","a","a(1)"] gives a,
        // a(1) and a(1)(1). Each input name adds exactly one entry.
        var seenNames = new HashSet<string>();
        foreach (var name in originalFieldNames)
        {
            if (seenNames.Contains(name))
            {
                int suffix = 1;
                string newName = $"{name}({suffix})";
                while (!seenNames.Add(newName))
                {
                    suffix++;
                    newName = $"{name}({suffix})";
                }
            }
            else
            {
                seenNames.Add(name);
            }
        }
        return seenNames;
    }

    /// <summary>
    /// Взять описание из элемента (DescriptionAttribute).
    /// </summary>
    /// <param name="e">Элемент.</param>
    /// <remarks>Если атрибута нет, возвращает имя элемента.</remarks>
    /// <returns>Описание элемента.</returns>
    public static string GetEnumDescriptionOrName(this Enum e)
    {
        var name = e.ToString();

        object[] arr = null;

        try
        {
            // A value that is not a single named member, such as an undefined number or a
            // combination of flags, has no matching member. Indexing [0] then throws, and the
            // error is reported as EntityException.
            arr = e.GetType().GetMember(name)[0]
            .GetCustomAttributes(typeof(DescriptionAttribute), false);
        }
        catch (Exception ex)
        {
            throw new EntityException($"Отсутствует choice c названием {name} типа {e.GetType().Name} {ex.Message} ");
        }

        // Without a DescriptionAttribute the member name itself is returned.
        if (!arr.Any())
            return name;

        DescriptionAttribute attr = arr[0] as DescriptionAttribute;

        return attr.Description;
    }

    public static TEnum GetEnumByDescription<TEnum>(string description) where TEnum : Enum
    {
        // A member with a DescriptionAttribute matches only by its description, ignoring case. A
        // member without one matches only by its exact name. So a member Pro described as
        // "Professional" is found by "professional" but not by "Pro".
        foreach (var field in typeof(TEnum).GetFields())
        {
            if (Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) is DescriptionAttribute attribute)
            {
                if (attribute.Description.ToLower() == description.ToLower())
                {
                    return (TEnum)field.GetValue(null);
                }
            }
            else
            {
                if (field.Name == description)
                {
                    return (TEnum)field.GetValue(null);
                }
            }
        }

        // Reached when no member matches.
        throw new ArgumentException("Not found.", nameof(description));
    }

    public static bool TryGetEnumByDescription<TEnum>(string description, out TEnum? enumValue)
        where TEnum : struct, Enum
    {
        enumValue = null;
        // Any exception from the lookup turns into false and leaves enumValue null.
        try
        {
            enumValue = GetEnumByDescription<TEnum>(description);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static IEnumerable<TEnum> GetAllEnumValues<TEnum>() where TEnum : Enum =>
        Enum.GetValues(typeof(TEnum)).Cast<TEnum>();

    /// <summary>
    /// The doubled braces are literal, so field 5 gives {fieldId_5}.
    /// </summary>
    public static string GetFieldIdInFormulaPattern(int fieldId) => $"{{fieldId_{fieldId}}}";

    /// <summary>
    /// Получить паттерн для показа айди формулы (при её выводе в отчёте)
    /// </summary>
    /// <param name="formulaId">Id формулы</param>
    /// <returns>Паттерн формулы</returns>
    public static string GetFormulaIdPattern(int formulaId) => $"{{formulaId_{formulaId}}}";

    /// <summary>
    /// Имя сущности в запросе клиента
    /// </summary>
    /// <param name="alias">Название задачи</param>
    /// <param name="index">Порядковый номер</param>
    /// <returns>Уникальное имя сущности в формате(name_Expression_orderNumber_guid)</returns>
    public static string GetExpressionAlias(
        string alias,
        int index) => $"{alias}_Expression_{index}_{Guid.NewGuid()}";

    public static string GetFileDatasourceTempTableName(int datasourceId) => $"datasource_{datasourceId}";

    public static string GetSubQueryAlias(string alias) => "SubQuery_" + alias;

    public static string GetDataSetDisplayName(DataSet dataSet) => GetDataSetDisplayName(dataSet.Name, dataSet.Type);

    public static string GetDataSetDisplayName(string name, EtlTableType type)
    {
        if (type != EtlTableType.Calendar)
        {
            return name;
        }

        // Keeps everything after the first _calendar_, so "12_calendar_Fiscal" is shown as
        // "Fiscal". A calendar name without the prefix is shown unchanged.
        int trimPos = name.IndexOf(CalendarPrefix, StringComparison.Ordinal);
        return trimPos >= 0 ? name[(trimPos + CalendarPrefix.Length)..] : name;
    }

    public static string GetCalendarFullName(int applicationId, string calendarDisplayName)
        => $"{applicationId}{CalendarPrefix}{calendarDisplayName}";

    public static string ReplaceAppIdInCalendarFullName(string calendarFullName, int newApplicationId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(calendarFullName);
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(
            newApplicationId,
            IdentifierType.Undefined,
            nameof(newApplicationId),
            nameof(ReplaceAppIdInCalendarFullName)
        );

        // Replaces only the leading run of digits, so "12_calendar_Fiscal" with 7 becomes
        // "7_calendar_Fiscal". A name that does not start with digits is returned unchanged.
        return IntegerSearchRegex().Replace(calendarFullName, newApplicationId.ToString());
    }

    [GeneratedRegex(@"^\d+")]
    private static partial Regex IntegerSearchRegex();

    public static int GetApplicationIdFromCalendarName(string calendarName)
    {
        // Parses the text before the first _calendar_. Without the prefix the whole name is
        // parsed, and non-numeric text throws FormatException.
        return int.Parse(calendarName.Split(CalendarPrefix)[0]);
    }

    public static string GetJsonPropertyName(object input, string propertyName)
    {
        // Single throws when the type has no public property with exactly this name. Without
        // JsonPropertyName the name is camel-cased, so UserName gives userName.
        var propInput = input.GetType().GetProperties().Single(p => p.Name == propertyName);
        var attr = propInput.GetCustomAttribute<JsonPropertyNameAttribute>();

        var jsonName = attr?.Name ?? System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(propertyName);

        return jsonName;
    }

    /// <summary>
    /// For data set 3 and field 15 this gives ds3_15.
    /// </summary>
    public static string GetColumnAlias(int dataSetId, int fieldId) => $"ds{dataSetId}_{fieldId}";

    /// <summary>
    /// Получить название таблицы по ее id
    /// </summary>
    /// <param name="id">Id таблицы</param>
    public static string GetAccessTableName(int id) => $"{AccessTablePrefix}{id}";

    /// <summary>
    ///     Получить имя временной таблицы, формируемое подавлением форматированного имени таблицы.
    /// </summary>
    /// <param name="tableName">Имя обычной таблицы.</param>
    public static string GetTempTableName(string tableName) => tableName + TempTableSuffix;

    public static string GetSubqueryAlias(this string subquery, string prefix = "Subquery") => $"{prefix}__{subquery.GetId()}";

    public static string GetCteAlias(this string cte, string prefix = "CTE") => $"{prefix}__{cte.GetId()}";

    /// <summary>
    /// Subquery and CTE aliases end with the first eight characters of the
    /// CryptographyHelper.GetHash result, so GetCteAlias gives CTE__ followed by those characters.
    /// </summary>
    public static string GetId(this string input)
        => CryptographyHelper.GetHash(input)[..8];

    /// <summary>
    /// Получить имя временно таблицы для загрузки данных датасета
    /// </summary>
    /// <param name="datasetId">id датасета для которого получить имя временной таблицы</param>
    public static string GetDatasetLoadTempTableName(int datasetId) => $"dataset_{datasetId}_new";

    /// <summary>
    /// Способ получить подстроку с защитой диапазона
    /// </summary>
    public static string SafeSubstring(this string input, int length, bool last = false) =>
        last ? new([.. input.TakeLast(length)]) : new([.. input.Take(length)]);

    /// <summary>
    /// Получить полное имя календаря
    /// </summary>
    /// <param name="applicationId">id приложения</param>
    /// <param name="calendarName">имя календаря без префикса с id приложения</param>
    public static string GetFullCalendarName(int applicationId, string calendarName)
    {
        // Builds the same form as GetCalendarFullName.
        return $"{applicationId}{CalendarPrefix}{calendarName}";
    }

    public static string GetDirectoryDisplayName(Directory directory, string ownerName, IStringLocalizer<SharedResource> localizer)
        => GetDirectoryDisplayName(directory.Name, directory.DirectoryType, ownerName, localizer);

    public static string GetDirectoryDisplayName(string directoryName, DirectoryType directoryType, string ownerName, IStringLocalizer<SharedResource> localizer)
    {
        if (directoryType == DirectoryType.Personal)
        {
            // A personal directory shows the owner's name with a localized Personal marker instead
            // of its stored name. Trim drops the leading space when ownerName is empty.
            directoryName = $"{ownerName} ({localizer["Personal"]})".Trim();
        }

        return directoryName;
    }

    public static string GetTitleDataConfigPropertyForSearchByText(int fieldId)
    {
        return $"searchTextInFieldWithId_{fieldId}";
    }
}
