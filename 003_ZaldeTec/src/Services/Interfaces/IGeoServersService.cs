using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.GeoServers;
using ZaldeTec.DTOs.GeoServersDTOs.PresentedLayer;
using ZaldeTec.Database.Models.Enums.GeoServer;
using ZaldeTec.ViewModels.GeoServers;
using ZaldeTec.Database.Entities.GeoAnalytics;

namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// Интерфейс, описывающий методы для работы с сервисом настроек подключения к геосерверу
/// </summary>
public interface IGeoServersService
{
    /// <summary>
    /// Возвращает все настройки указанного типа геосервера
    /// </summary>
    /// <param name="geoServerType"></param>
    Task<IOperationResult<IEnumerable<IGeoServerDto>>> GetAllAsync(GeoServerType geoServerType);

    /// <summary>
    /// Возвращает настройки подключения к геосерверу с указанным идентификатором,
    /// или <see langword="null"/> если сервер не существует
    /// </summary>
    /// <param name="id"></param>
    /// <param name="cancellationToken"></param>
    Task<IOperationResult<IGeoServerDto>> GetAsync(int id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Создает новые настройки подключения к геосерверу
    /// </summary>
    /// <param name="input"></param>
    /// <param name="cancellationToken"></param>
    /// <returns>Идентификатор созданных настроек</returns>
    Task<IOperationResult<IGeoServerSetting>> CreateAsync(GeoServerRequest input, CancellationToken cancellationToken = default);

    /// <summary>
    /// Обновляет настройки подключения к геосерверу с указанным идентификатором.
    /// Возвращает <see langword="null"/> если сервер не существует
    /// </summary>
    /// <param name="id"></param>
    /// <param name="input"></param>
    /// <param name="cancellationToken"></param>
    Task<IOperationResult<IGeoServerSetting>?> UpdateAsync(int id, GeoServerRequest input, CancellationToken cancellationToken = default);

    /// <summary>
    /// Удаляет настройки подключения к геосерверу и удаляет ссылки на этот геосервер у всех
    /// <see cref="Database.Entities.Application"/>. Возвращает <see langword="null"/> если сервер не существует
    /// </summary>
    /// <param name="id"></param>
    /// <param name="cancellationToken"></param>
    Task<IOperationResult<IGeoServerSetting>?> DeleteAsync(int id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Возвращает все слои геосервера в виде дерева (узлов графа) с локализованными названиями через получение capabilities от WMS
    /// </summary>
    /// <param name="id">ID геосервера</param>
    /// <param name="cancellationToken"></param>
    Task<IOperationResult<IEnumerable<LayersGraphNode>>?> GetLayersGraphAsync(int id, CancellationToken cancellationToken = default);
}
