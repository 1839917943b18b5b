namespace ZaldeTec.Core.Interfaces.FileContents;

/// <summary>
/// Pairs the downloadable file with the id and name of its source object.
/// </summary>
public interface IExportContent
{
    /// <summary>
    /// Информация об объекте, из которого формируется файл.
    /// </summary>
    ISimpleEntity Info { get; }

    /// <summary>
    /// Файл для скачки. Содержит массив байтов и тип.
    /// </summary>
    IFileContent FileContent { get; }
}
