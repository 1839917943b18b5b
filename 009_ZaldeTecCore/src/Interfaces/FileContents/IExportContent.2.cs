namespace ZaldeTec.Core.Interfaces.FileContents;

/// <summary>
/// Интерфейс для выгрузки файла <see cref="FileContent"/>
/// для определенной сущности <see cref="Info"/> ,
/// реализует функционал /export-model/config-info
/// </summary>
public interface IExportContent
{
    /// <summary>
    /// Информация для выгрузимой сущности
    /// </summary>
    ISimpleEntity Info { get; }
    
    /// <summary>
    /// Выгрузимый файл
    /// </summary>
    IFileContent FileContent { get; }
}
