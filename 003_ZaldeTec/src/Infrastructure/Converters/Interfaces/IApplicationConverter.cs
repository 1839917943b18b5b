/*
 * Declares asynchronous conversions between application entities and their export or view models.
 * View settings convert in both directions, while data sets and filters convert only to export
 * views. The two list methods take a dictionary keyed by ApplicationDto with string values, plus
 * an optional sequence of application ids that is null by default. Every method takes a
 * cancellation token that defaults to none.
 */
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;
using ZaldeTec.Database.Entities.GraphConfigs;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ApplicationFilter = ZaldeTec.Database.Entities.DataConfigsAdditional.Filters.ApplicationFilter;

namespace ZaldeTec.Infrastructure.Converters.Interfaces;

public interface IApplicationConverter
{
    Task<ApplicationViewSettings> ConvertToApplicationViewSettingsAsync(
        ApplicationViewSettingsExportView source,
        CancellationToken cToken = default);

    Task<ApplicationViewSettingsExportView> ConvertToApplicationViewSettingsExportViewAsync(
        ApplicationViewSettings source,
        CancellationToken cToken = default);

    Task<ApplicationDataSetExportView> ConvertToApplicationDataSetExportViewAsync(
        ApplicationDataSet source,
        CancellationToken cToken = default);
    
    Task<ApplicationFilterExportView> ConvertToApplicationFilterExportViewAsync(
        ApplicationFilter source,
        CancellationToken cToken = default);

    Task<List<ApplicationWIthModifiersViewModel>> ConvertToApplicationWIthModifiersViewModelListAsync(
        IDictionary<ApplicationDto, string> source,
        IEnumerable<int>? orderedAppIds = null,
        CancellationToken cToken = default);

    Task<List<ApplicationWithModifiersWithOldIdViewModel>> ConvertToApplicationWithModifiersWithOldIdViewModelListAsync(
        IDictionary<ApplicationDto, string> source,
        IEnumerable<int>? orderedAppIds = null,
        CancellationToken cToken = default);
}
