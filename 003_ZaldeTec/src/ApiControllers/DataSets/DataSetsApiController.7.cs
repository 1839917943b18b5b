/*
 * Decides whether the current user may use a dashboard item's additional configuration, and
 * attaches that user's row-level filters to it. Restrictions come from the first section access
 * table when any exist; otherwise they come from the restrictions service, using the application's
 * external id. Any filters that cannot be applied are then pruned, and the fields the remaining
 * filters reference are appended to the caller's field list. Failures come back as error or
 * access-denied results instead of exceptions.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.SectionAccessTables;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.Services.SectionAccess.OperationResults;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.ApiControllers.DataSets;

public sealed partial class DataSetsApiController : DataSetsApiControllerBase
{
    private async Task<IOperationResult<List<string>>> CheckIfCurrentUserCanUseDashboardAdditionalConfigsAsync(DashboardItemInputViewModelOld dashboardItem, List<DataSetFieldDTO> fields, Application app, string userId, CancellationToken cToken = default)
    {
        List<string> restrictionsInformations = new();
        string specifiedFieldsCouldNotBeConnected = this.LocalizerShared["SpecifiedFieldsCouldNotBeConnected"].ToString();

        // Fields used by the item's formulas are included so that restrictions also cover fields
        // the item reaches only through formulas.
        List<DataSetFieldDTO> fieldsFromFormula = fields.Union(_formulasService.GetAllFieldsFromFormulas(dashboardItem, app.Id)).ToList();

        //preveri za restrikcije za sectione
        if (_applicationDataContainer.SectionAccessTables.Any())
        {
            // Only the first section access table is consulted, even when several exist.
            SectionAccessTableDTO sectionAccessTableDto = _applicationDataContainer.SectionAccessTables.First();

            var restrictionsResult = await _sectionAccessTablesFacade.GetDashboardRestrictionsForUserAsync(sectionAccessTableDto, fieldsFromFormula, userId, app.Id, cToken);

            if (restrictionsResult.Status == SectionAccessResultStatus.AccessDenied)
                return OperationResult.AccessDenied<List<string>>();

            if (restrictionsResult.Status == SectionAccessResultStatus.Error)
                return OperationResult.Error<List<string>>(restrictionsResult.Message ?? restrictionsResult.Exception?.Message!);

            dashboardItem.DataConfigAdditional.RlsFilters = restrictionsResult.Result.RlsFilters;
        }
        else
        {
            // If any of the checked fields is omitted for the user, the whole item is denied.
            if (await _restrictionsService.UserHasOmitsOnFieldsAsync(fieldsFromFormula, app.ExternalId, cToken))
                return OperationResult.AccessDenied<List<string>>();

            dashboardItem.DataConfigAdditional.RlsFilters = await _restrictionsService.GetApplicationRlsForCurrentUserAsync(app.ExternalId, cToken);
        }

        try
        {
            // A true return means some filters were dropped; the user gets a notice rather than a
            // failure.
            if (await _dataConfigService.RemoveInapplicableFiltersAsync(dashboardItem.DataConfigAdditional.RlsFilters!, dashboardItem.DataConfigs, dashboardItem.DataConfigAdditional, app.Id, true))
                restrictionsInformations.Add(specifiedFieldsCouldNotBeConnected);

            List<DataFilterGroup>? rlsFilters = dashboardItem.DataConfigAdditional.RlsFilters;

            if (rlsFilters != null && rlsFilters.Count > 0)
            {
                // Filter field ids already in the caller's list are excluded, so no field is added
                // twice, and the caller's list is changed in place.
                IEnumerable<DataSetFieldDTO>? rlsFields = _applicationDataContainer.DataSetFields.Where(x => rlsFilters.SelectMany(y => y.DataFilters).Select(y => y.Properties.Id).Except(fields.Select(y => y.Id)).Contains(x.Id));
                fields.AddRange(rlsFields);
            }
        }
        catch (SpecifiedFieldsCouldNotBeConnected ex)
        {
            return OperationResult.Error<List<string>>(specifiedFieldsCouldNotBeConnected, ex);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<List<string>>(ex.Message);
        }

        // The list holds at most one notice and is empty when no filter was dropped.
        return OperationResult.Success(restrictionsInformations);
    }
}
