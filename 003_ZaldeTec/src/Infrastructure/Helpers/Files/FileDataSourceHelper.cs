/*
 * Helps with file-based data sources. It detects wildcard masks in a file name and compares a
 * stored snapshot of file info, kept as a JSON "FilesInfo" parameter, with the files currently in
 * a path. It then sorts the names into added, deleted and modified lists.
 */
using ZaldeTec.Core.Interfaces.Common;
using System.Text.Json;

namespace ZaldeTec.Infrastructure.Helpers.Files;

public static class FileDataSourceHelper
{
    /// <summary>
    /// First throws InvalidOperationException when no "file_name" parameter exists.
    /// </summary>
    public static bool ContainsMask(this IEnumerable<IParameter> parameters) =>
        ContainsMask(parameters.First(f => string.Equals(f.Name, "file_name", StringComparison.Ordinal)).Value);

    /// <summary>
    /// Example: "data_*.csv" is a mask, while "data.csv" is not.
    /// </summary>
    public static bool ContainsMask(string fileName) =>
        fileName.Contains('*', StringComparison.Ordinal) || fileName.Contains('#', StringComparison.Ordinal);

    public static ModifyFilesList GetModifyFilesInPath(this IEnumerable<IParameter> parameters, Dictionary<string, string> pathFilesInfo)
    {
        var res = new ModifyFilesList();

        // Without a stored snapshot the result is a first load, and all three lists stay empty.
        if (parameters.FirstOrDefault(f => string.Equals(f.Name, "FilesInfo", StringComparison.Ordinal)) is null)
        {
            res.FirstLoad = true;
            return res;
        }

        var dbFilesInfo = JsonSerializer.Deserialize<Dictionary<string, string>>(
                            parameters.First(f => string.Equals(f.Name, "FilesInfo", StringComparison.Ordinal)).Value);

        // Stored keys still in the path but with a different value, compared ordinally, are
        // modified. Stored keys missing from the path are deleted.
        foreach (var fileInfo in dbFilesInfo)
        {
            if (pathFilesInfo.TryGetValue(fileInfo.Key, out var value))
            {
                if (!fileInfo.Value.Equals(value, StringComparison.Ordinal))
                {
                    res.ModifyFiles.Add(fileInfo.Key);
                }
            }
            else
            {
                res.DeleteFiles.Add(fileInfo.Key);
            }
        }

        // Example: stored {a:1,b:2} against path {a:1,b:3,c:4} gives Modify [b], Add [c] and no
        // deletions.
        foreach (var pathFileInfo in pathFilesInfo.Where(pathFileInfo => !dbFilesInfo.ContainsKey(pathFileInfo.Key)))
        {
            res.AddFiles.Add(pathFileInfo.Key);
        }

        return res;
    }
}

/// <summary>
/// FirstLoad true means no snapshot existed. It does not mean the lists were filled with the path's
/// files.
/// </summary>
public sealed class ModifyFilesList
{
    public bool FirstLoad { get; set; }

    public List<string> DeleteFiles { get; } = [];

    public List<string> AddFiles { get; } = [];

    public List<string> ModifyFiles { get; } = [];
}
