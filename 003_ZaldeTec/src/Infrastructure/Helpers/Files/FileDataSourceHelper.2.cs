/*
 * Inspects file data source parameters. It detects wildcard file names, and it compares a stored
 * JSON map of file info with the current one to sort file names into the deleted, added and
 * modified lists of ModifyFilesList.
 */
using System.Text.Json;
using ZaldeTec.Core.Interfaces.Common;

namespace ZaldeTec.Infrastructure.Helpers.Files;

public static class FileDataSourceHelper {
    /// <summary>
    /// Проверяет является ли параметр с именем file_name - маской
    /// </summary>
    /// <param name="parameters">Параметры запроса</param>
    /// <returns>true - если маска</returns>
    public static bool ContainsMask(
        this IEnumerable<IParameter> parameters) {
        // First throws InvalidOperationException when no parameter is named exactly file_name; the
        // name match is case-sensitive.
        IParameter? fileNameParameter = parameters.First(f =>
            string.Equals(f.Name, "file_name",
                StringComparison.Ordinal));

        string fileName = fileNameParameter.Value;
        return ContainsMask(fileName);
    }

    /// <summary>
    /// Проверяет является ли имя файла - маской
    /// </summary>
    /// <param name="fileName">Имя файла</param>
    /// <returns>true - если маска</returns>
    public static bool ContainsMask(string fileName) {
        // A name counts as a mask if it contains * or #; for example, report_*.csv is a mask.
        return fileName.Contains('*', StringComparison.Ordinal) ||
               fileName.Contains('#', StringComparison.Ordinal);
    }

    public static ModifyFilesList GetModifyFilesInPath(
        this IEnumerable<IParameter> parameters,
        Dictionary<string, string> pathFilesInfo) {
        ModifyFilesList listModifyFiles = new();

        IParameter? filesInfoParameter =
            parameters.FirstOrDefault(f =>
                string.Equals(f.Name, "FilesInfo",
                    StringComparison.Ordinal));

        // A missing FilesInfo parameter is treated as a first load: only FirstLoad is set and all
        // three lists stay empty, even when the path has files.
        if (filesInfoParameter == null) {
            listModifyFiles.FirstLoad = true;
            return listModifyFiles;
        }

        string filesInfoParameterValue = filesInfoParameter.Value;

        Dictionary<string, string>? dbFilesInfo =
            JsonSerializer.Deserialize<Dictionary<string, string>>(
                filesInfoParameterValue);

        // Stored names still present on the path go to ModifyFiles only if their value text
        // differs, and stored names missing from the path go to DeleteFiles. For example, stored
        // {a:1,b:2} against path {a:3,c:4} gives ModifyFiles [a] and DeleteFiles [b]; the next
        // step adds AddFiles [c].
        foreach (KeyValuePair<string, string> dbFileInfo in dbFilesInfo!) {
            if (pathFilesInfo.TryGetValue(dbFileInfo.Key,
                    out string? value)) {
                if (!dbFileInfo.Value.Equals(value, StringComparison.Ordinal)) {
                    listModifyFiles.ModifyFiles.Add(dbFileInfo.Key);
                }

                continue;
            }

            listModifyFiles.DeleteFiles.Add(
                dbFileInfo.Key);
        }

        var addFiles = pathFilesInfo.Where(
            pathFileInfo => !dbFilesInfo.ContainsKey(pathFileInfo.Key));

        foreach (KeyValuePair<string, string> addFile in addFiles) {
            listModifyFiles.AddFiles.Add(addFile.Key);
        }

        return listModifyFiles;
    }
}

public sealed class ModifyFilesList {
    public bool FirstLoad { get; set; }

    // Список файлов которые нужно удалить
    public List<string> DeleteFiles { get; } = [];

    // Список файлов которые нужно добавить
    public List<string> AddFiles { get; } = [];

    // Список файлов которые нужно обновить
    public List<string> ModifyFiles { get; } = [];
}
