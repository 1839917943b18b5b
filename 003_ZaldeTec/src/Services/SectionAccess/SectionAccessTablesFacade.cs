/*
 * Works out what a user may see of a model's fields and whether row-level security (RLS) filtering
 * must apply, for dashboards and for model previews. The public overloads reduce a section access
 * table, given as a repository model or a DTO, to its field ids and its relationship's optional
 * related field id, then forward to private workers. The dashboard path only decides whether RLS
 * applies and passes that flag, with the related field id, to the section access tables service,
 * which builds the restrictions. The model preview path loads the user's section access snapshot,
 * drops omitted fields, and, when RLS applies, builds an "in" filter on the related field from the
 * snapshot's RLS values. The database context is used for field lookups, and the connectivity
 * service for reachability between data sets.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.SectionAccessTables;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.Services.SectionAccess.OperationResults;
using ZaldeTec.Services.SectionAccess.Interfaces;
using ZaldeTec.Services.SectionAccess.Snapshots;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Services.SectionAccess;

public partial class SectionAccessTablesFacade : ISectionAccessTablesFacade
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly ISectionAccessTablesService _sectionAccessTablesService;
    private readonly IModelRelationshipsConnectivityService _modelRelationshipsConnectivityService;

    public SectionAccessTablesFacade(
        ZaldeTecDatabaseContext db,
        ISectionAccessTablesService sectionAccessTableService,
        IModelRelationshipsConnectivityService modelRelationshipsConnectivityService)
    {
        _db = db;
        _sectionAccessTablesService = sectionAccessTableService;
        _modelRelationshipsConnectivityService = modelRelationshipsConnectivityService;
    }

    /// <summary>
    /// These two dashboard overloads differ only in the table type they accept; both produce the
    /// same pair of inputs for the private worker.
    /// </summary>
    public Task<SectionAccessResult<DashboardRestrictionsSnapshot>> GetDashboardRestrictionsForUserAsync(
        SectionAccessTableRepositoryModel sectionTable,
        List<DataSetFieldDTO> fieldsToCheck,
        string userId,
        int applicationId,
        CancellationToken cToken = default)
    {
        var sectionTableFieldsIds = sectionTable.Fields.Select(x => x.Id).ToArray();
        // With no relationship this stays null, so RLS can then be triggered only by checked
        // fields that belong to the table itself.
        var relatedFieldId = sectionTable.Relationship?.RelatedFieldId;

        return GetDashboardRestrictionsForUserAsync(
            sectionTableFieldsIds,
            relatedFieldId,
            fieldsToCheck,
            userId,
            applicationId,
            cToken);
    }

    public Task<SectionAccessResult<DashboardRestrictionsSnapshot>> GetDashboardRestrictionsForUserAsync(
        SectionAccessTableDTO sectionTable,
        List<DataSetFieldDTO> fieldsToCheck,
        string userId,
        int applicationId,
        CancellationToken cToken = default)
    {
        var sectionTableFieldsIds = sectionTable.Fields.Select(x => x.Id).ToArray();
        var relatedFieldId = sectionTable.Relationship?.RelatedFieldId;

        return GetDashboardRestrictionsForUserAsync(
            sectionTableFieldsIds,
            relatedFieldId,
            fieldsToCheck,
            userId,
            applicationId,
            cToken);
    }

    /// <summary>
    /// Model preview overload for the repository model; it extracts the same two inputs as the
    /// dashboard overloads.
    /// </summary>
    public Task<SectionAccessResult<ModelPreviewRestrictionsSnapshot>> GetModelPreviewRestrictionsForUserAsync(
        SectionAccessTableRepositoryModel sectionTable,
        List<DataSetFieldDTO> fieldsToCheck,
        string userId,
        int applicationId,
        CancellationToken cToken = default)
    {
        var sectionTableFieldsIds = sectionTable.Fields.Select(x => x.Id).ToArray();
        var relatedFieldId = sectionTable.Relationship?.RelatedFieldId;

        return GetModelPreviewRestrictionsForUserAsync(
            sectionTableFieldsIds,
            relatedFieldId,
            fieldsToCheck,
            userId,
            applicationId,
            cToken);
    }

    /// <summary>
    /// The RLS decision is computed here from the checked field ids, but the restrictions
    /// themselves come from the service.
    /// </summary>
    private async Task<SectionAccessResult<DashboardRestrictionsSnapshot>> GetDashboardRestrictionsForUserAsync(
        IEnumerable<int> sectionTableFieldsIds,
        int? relatedFieldId,
        List<DataSetFieldDTO> fieldsToCheck,
        string userId,
        int applicationId,
        CancellationToken cToken = default)
    {
        var fieldIds = fieldsToCheck.Select(x => x.Id).ToList();

        var shouldApplyRls = await ShouldApplyRlsAsync(
            sectionTableFieldsIds,
            relatedFieldId,
            fieldIds,
            cToken);

        return await _sectionAccessTablesService.GetDashboardRestrictionsForUserAsync(
            userId,
            applicationId,
            fieldsToCheck,
            shouldApplyRls,
            relatedFieldId,
            cToken);
    }

    /// <summary>
    /// RLS is needed when a checked field belongs to the section access table itself, or when the
    /// table is linked to the model (relatedFieldId) and a checked field's data set is reachable
    /// from the related field's data set through the model relationships the user may use. Without
    /// checked fields nothing is filtered.
    /// </summary>
    private async Task<bool> ShouldApplyRlsAsync(
        IEnumerable<int> sectionTableFieldsIds,
        int? relatedFieldId,
        List<int> fieldIds,
        CancellationToken cToken = default)
    {
        if (fieldIds.Count == 0)
            return false;

        // Intersect matches ids directly; for example, checked fields [4, 9] and table fields [9,
        // 12] share 9, so RLS applies without a database query.
        if (fieldIds.Intersect(sectionTableFieldsIds).Any())
            return true;

        if (relatedFieldId is null)
            return false;

        // A field's data set is its EtlTableId; one query returns the distinct data sets of all
        // checked fields.
        var checkedDataSetIds = await _db.DataSetFields
            .Where(x => fieldIds.Contains(x.Id))
            .Select(x => x.EtlTableId)
            .Distinct()
            .ToListAsync(cToken);

        // The related field id is appended to the ids passed in; the returned dictionary is read
        // as data set id to connected flag, with relatedFieldId as the starting point.
        var connectivity = await _modelRelationshipsConnectivityService.GetDataSetConnectivityForUserAsync(
            fieldIds.Append(relatedFieldId.Value).ToList(),
            relatedFieldId.Value,
            cToken);

        // A data set missing from the dictionary counts as unconnected; one connected data set is
        // enough to require RLS.
        return checkedDataSetIds.Exists(id => connectivity.TryGetValue(id, out var connected) && connected);
    }

    /// <summary>
    /// Order matters: snapshot status, full access, blanket omits, per-field omits, and only then
    /// the RLS decision and filter.
    /// </summary>
    private async Task<SectionAccessResult<ModelPreviewRestrictionsSnapshot>> GetModelPreviewRestrictionsForUserAsync(
        IEnumerable<int> sectionTableFieldsIds,
        int? relatedFieldId,
        List<DataSetFieldDTO> fieldsToCheck,
        string userId,
        int applicationId,
        CancellationToken cToken = default)
    {
        var sectionAccessSnapshotResult = await _sectionAccessTablesService.GetSectionAccessSnapshotForUserAsync(
            userId,
            applicationId,
            cToken);

        // Any status other than Success is returned as an error carrying the snapshot's exception and
        // message.
        if (sectionAccessSnapshotResult.Status != SectionAccessResultStatus.Success)
        {
            return SectionAccessResult<ModelPreviewRestrictionsSnapshot>.Error(
                sectionAccessSnapshotResult.Exception,
                sectionAccessSnapshotResult.Message);
        }

        var accessSnapshot = sectionAccessSnapshotResult.Result;

        // Full access returns every requested field unfiltered, before any omit is considered.
        if (accessSnapshot.IsFullAccess)
        {
            return SectionAccessResult<ModelPreviewRestrictionsSnapshot>.Success(
                ModelPreviewRestrictionsSnapshot.WithoutRls(fieldsToCheck));
        }

        // No matched rules or a "*" omit yields an empty, successful field list rather than an
        // error.
        if (!accessSnapshot.HasMatchedRules || SectionAccessOmitHelper.HasWildcardOmit(accessSnapshot.Omits))
        {
            return SectionAccessResult<ModelPreviewRestrictionsSnapshot>.Success(
                ModelPreviewRestrictionsSnapshot.WithoutRls(new List<DataSetFieldDTO>()));
        }

        // Aliases are upper-cased before matching and a null alias is tested as an empty string;
        // for example, the omit "COST*" hides the alias "cost_total".
        var visibleFields = fieldsToCheck
            .Where(field => !accessSnapshot.Omits.Exists(omit =>
                SectionAccessOmitHelper.IsMatchOmit((field.ColumnAlias ?? string.Empty).ToUpper(), omit)))
            .ToList();

        // When every field is omitted, the result returns early, with no RLS check or database
        // access.
        if (visibleFields.Count == 0)
        {
            return SectionAccessResult<ModelPreviewRestrictionsSnapshot>.Success(
                ModelPreviewRestrictionsSnapshot.WithoutRls(visibleFields));
        }

        var visibleFieldIds = visibleFields.Select(field => field.Id).ToList();

        // The decision uses only visible fields, so an omitted field of the section table cannot
        // force filtering.
        var shouldApplyRls = await ShouldApplyRlsAsync(
            sectionTableFieldsIds,
            relatedFieldId,
            visibleFieldIds,
            cToken);

        if (!shouldApplyRls)
        {
            return SectionAccessResult<ModelPreviewRestrictionsSnapshot>.Success(
                ModelPreviewRestrictionsSnapshot.WithoutRls(visibleFields));
        }

        // RLS is required, but the user has no values to filter by, so access is denied.
        if (accessSnapshot.RlsValues.Count == 0)
        {
            return SectionAccessResult<ModelPreviewRestrictionsSnapshot>.AccessDenied();
        }

        // Reached when a visible field belongs to the section table while the table has no
        // relationship; ShouldApplyRlsAsync returns true without a related field id only in that
        // case.
        if (relatedFieldId is null)
        {
            return SectionAccessResult<ModelPreviewRestrictionsSnapshot>.Error(
                new InvalidOperationException("Related field id is required when RLS should be applied."));
        }

        DataSetField relatedField;

        try
        {
            // SingleAsync throws unless exactly one row matches; any exception, including
            // cancellation, is turned into an Error result.
            relatedField = await _db.DataSetFields.SingleAsync(x => x.Id == relatedFieldId, cToken);
        }
        catch (Exception ex)
        {
            return SectionAccessResult<ModelPreviewRestrictionsSnapshot>.Error(ex);
        }

        // There is one group holding a single "in" filter on the related field, titled with its
        // alias; values are deduplicated, so ["A", "B", "A"] becomes ["A", "B"].
        var relatedFieldFilterGroups = new List<DataFilterGroup>
        {
            new()
            {
                DataFilters = new List<DataConfigItem>
                {
                    new(
                        ConfigValueType.filter,
                        new DataConfigItemProperties
                        {
                            Values = accessSnapshot.RlsValues.Distinct().ToList(),
                            FilterType = FilterType.@in,
                            Id = relatedFieldId.Value,
                            Title = relatedField.ColumnAlias
                        })
                }
            }
        };

        return SectionAccessResult<ModelPreviewRestrictionsSnapshot>.Success(
            ModelPreviewRestrictionsSnapshot.WithRls(visibleFields, relatedFieldFilterGroups));
    }
}
