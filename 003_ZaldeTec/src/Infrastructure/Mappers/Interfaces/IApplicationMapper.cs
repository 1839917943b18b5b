/*
 * Asynchronous mapping contract that converts application view settings, data sets and filters
 * between database entities and their export views. It also builds a list of applications with
 * modifiers. Every method takes an optional CancellationToken.
 */
using ZaldeTec.Models;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;
using ZaldeTec.Database.Entities.GraphConfigs;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.Database.Entities;
using ApplicationFilter = ZaldeTec.Database.Entities.DataConfigsAdditional.Filters.ApplicationFilter;

namespace ZaldeTec.Infrastructure.Mappers.Interfaces;

/// <summary>
/// Интерфейс маппинга ApplicationViewSettins  
/// </summary>
public interface IApplicationMapper
{
    /// <summary>
    /// Export view back to entity, the opposite direction of the next method.
    /// </summary>
    Task<ApplicationViewSettings> MapToApplicationViewSettingsAsync(ApplicationViewSettingsExportView source, CancellationToken cToken = default);
    Task<ApplicationViewSettingsExportView> MapToApplicationViewSettingsExportViewAsync(ApplicationViewSettings source, CancellationToken cToken = default);
    Task<ApplicationDataSetExportView> MapToApplicationDataSetExportViewAsync(ApplicationDataSet source, CancellationToken cToken = default);
    Task<ApplicationFilterExportView> MapToApplicationFilterExportViewAsync(ApplicationFilter source, CancellationToken cToken = default);
    /// <summary>
    /// Each dictionary entry pairs an ApplicationDto with a string, and the result is a list of
    /// view models.
    /// </summary>
    Task<List<ApplicationWIthModifiersViewModel>> MapToApplicationWIthModifiersViewModelListAsync(Dictionary<ApplicationDto, string> source, CancellationToken cToken = default);
}
