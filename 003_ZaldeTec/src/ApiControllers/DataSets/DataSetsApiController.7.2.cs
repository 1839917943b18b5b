/*
 * Checks whether the user may see every dataset field a dashboard item uses, attaches the user's
 * row filters to the item, and gathers warnings. The checks run on the input fields plus the
 * fields found in the item's formulas. If the application's section access table loads, omits and
 * filters are checked through lze by user id; otherwise through lyr by the application's external
 * id. Inapplicable filters are then removed, and fields named by the remaining filters are
 * appended to the caller's list, so both the item and that list change.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Operations;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Models;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.ApiControllers.DataSets
{
    /// <summary>
    /// Поисание наборов данных.
    /// </summary>
    public sealed partial class DataSetsApiController : DataSetsApiControllerBase
    {
        /// <summary>
        /// Проверяет доступы по qRLS для полей. Возвращает список с предупреждениями.
        /// </summary>
        /// <param name="dashboardItem">Элемент дашборда.</param>
        /// <param name="fields">Поля набора данных.</param>
        /// <param name="cToken">Токен.</param>
        /// <returns>Список с предупреждениями.</returns>
        private async Task<IOperationResult<List<string>>> GetQRlsItemWarningsAsync(DashboardItemInputViewModelOld dashboardItem,
            List<DataSetFieldDTO> fields, Application app, CancellationToken cToken, string userId)
        {
            List<string> warnings = new List<string>();
            // Resolved once because it serves as both the warning text and the error message for
            // SpecifiedFieldsCouldNotBeConnected.
            string specifiedFieldsCouldNotBeConnected = this.LocalizerShared["SpecifiedFieldsCouldNotBeConnected"].ToString();

            // Union removes duplicates using the DTO's equality. The later field loading compares
            // against the original fields only, not this extended list.
            var extendedFields = fields.Union(lyu.GetAllFieldsFromFormulas(dashboardItem, app.Id)).ToList();

            // Проверяем - если пользователь может видеть не все данные, блокируем показ дашборда
            bool hasSectionAccess = false;
            var sectionAccessTable = await lze.GetAsync(app.Id, cToken);
            // Any non-success status selects the second branch, not only a missing table.
            if (sectionAccessTable.Status == StatusOperation.Success)
            {
                hasSectionAccess = true;
            }

            if (hasSectionAccess)
            {
                // A failed omit check returns an error with its message; a successful check that
                // reports omits denies access.
                if (await lze.UserHasOmitsOnFieldsAsync(userId, extendedFields, app.Id, cToken) is var hasOmits && hasOmits.Status != StatusOperation.Success)
                {
                    return OperationResult.Error<List<string>>(hasOmits.Message);
                }
                else if (hasOmits.Result)
                {
                    return OperationResult.AccessDenied<List<string>>(null); // Доступ запрещён
                }

                // The var pattern always matches, so this block always runs. AccessIsNotGive maps
                // to access denied, and any other non-success status maps to an error.
                if (await lze.GetApplicationRlsForUserAsync(userId, app.Id, extendedFields.Select(x => x.Id), cToken) is var rlsFromAccess)
                {
                    if (rlsFromAccess.Status == StatusOperation.AccessIsNotGive)
                    {
                        return OperationResult.AccessDenied<List<string>>(null); // Доступ запрещён
                    }
                    else if (rlsFromAccess.Status != StatusOperation.Success)
                    {
                        return OperationResult.Error<List<string>>(rlsFromAccess.Message);
                    }

                    // Overwrites any RlsFilters already on the item instead of merging them.
                    dashboardItem.DataConfigAdditional.RlsFilters = rlsFromAccess.Result;
                }
            }
            else
            {
                // Проверяем - есть ли в дашборде данные, недоступные по оммитам
                if (await lyr.UserHasOmitsOnFieldsAsync(extendedFields, app.ExternalId, cToken))
                {
                    return OperationResult.AccessDenied<List<string>>(null); // Доступ запрещён
                }

                DataConfigAdditional? dashboardItemDataConfigAdditional = dashboardItem.DataConfigAdditional;
                // In this branch the filters come from lyr for the current user, keyed by the
                // external id, and no status is checked.
                dashboardItemDataConfigAdditional.RlsFilters = await lyr.GetApplicationRlsForCurrentUserAsync(app.ExternalId, cToken);
            }

            try
            {
                // A true result only adds a warning. If the call throws
                // SpecifiedFieldsCouldNotBeConnected, the method stops and returns that same text
                // as an error.
                if (lyu.RemoveInapplicableFilters(
                    dashboardItem.DataConfigAdditional.RlsFilters,
                    dashboardItem.DataConfigs,
                    dashboardItem.DataConfigAdditional,
                    app.Id,
                    true))
                {
                    warnings.Add(specifiedFieldsCouldNotBeConnected);
                }

                // Подгружаем доп. запрашиваемые поля из фильтров по rls
                if (dashboardItem.DataConfigAdditional.RlsFilters != null && dashboardItem.DataConfigAdditional.RlsFilters.Count > 0)
                {
                    // Example: if the filters reference field ids 5 and 7 and the input fields
                    // hold only 5, only field 7 is taken from lzc.DataSetFields.
                    IEnumerable<DataSetFieldDTO> fieldsToLoad = this.lzc.DataSetFields
                        .Where(x => dashboardItem
                        .DataConfigAdditional
                        .RlsFilters
                        .SelectMany(y => y.DataFilters)
                        .Select(y => y.Properties.Id)
                        .Except(fields.Select(y => y.Id))
                        .Contains(x.Id));

                    // AddRange changes the caller's list, so the caller sees the extra fields
                    // after this method returns.
                    fields.AddRange(fieldsToLoad);
                }
            }
            catch (SpecifiedFieldsCouldNotBeConnected ex)
            {
                return OperationResult.Error<List<string>>(specifiedFieldsCouldNotBeConnected, ex);
            }
            catch (Exception ex)
            {
                // Any other exception becomes an error result that keeps only its message.
                return OperationResult.Error<List<string>>(ex.Message);
            }

            // The warnings list may be empty on success.
            return OperationResult.Success(warnings);
        }
    }
}
