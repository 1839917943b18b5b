namespace ZaldeTec.Core.Interfaces.FileContents;

/// <summary>
/// Интерфейс для выгрузки файла в формате Json 
/// <see cref="ContentType"/> 
/// реализует функционал /export-model/config-info
/// </summary>
public interface IFileContent
{
    /// <summary>
    /// Содержимое файла, сериализованная сущность в виде бинарника
    /// </summary>
    byte[] Content { get; }
    
    /// <summary>
    /// content-type  для /export-model/config-info имеет значение application/json
    /// </summary>
    string ContentType { get; }
}
