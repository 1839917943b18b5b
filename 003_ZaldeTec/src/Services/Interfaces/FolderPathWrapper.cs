namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// The folder path of a Folder data source (its file_name parameter, ending with a separator),
/// wrapped so the API returns it as an object.
/// </summary>
public sealed record FolderPathWrapper(string Path);
