/*
 * Checks whether a data source's file_name parameter contains a '*' or '#' mask character.
 */
using ZaldeTec.Models;

namespace ZaldeTec.Helpers.Files;

public static class FileDataSourceHelper
{
    public static bool ContainsMask(this DataSource fileDataSource)
    {
        // First throws InvalidOperationException when no parameter is named exactly file_name.
        var file = fileDataSource.Parameters.First(f => f.Name == "file_name").Value;
        return file.Contains('*') || file.Contains('#');
    }
}
