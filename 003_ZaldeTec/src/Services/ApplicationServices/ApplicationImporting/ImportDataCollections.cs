/*
 * Holds the shared state of one application import: error and image-path lists, maps from old
 * exported ids and names to their new values, lists of new ids and names, and the data set and
 * data source names already in the database. Instances come only from the async factory, which
 * loads those existing names first, so that they are present before any import step reads them.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Services.ApplicationServices.ApplicationImporting;

public sealed class ImportDataCollections
{
    public List<string> ImagesPaths = new();
    public List<ErrorResponse> ErrorResponses = new();

    public Dictionary<Guid, Guid> OldAppIdToNew = new();
    public Dictionary<int, int> ExistingDatasetIds { get; set; } = new();
    public Dictionary<int, int> OldDataSourceIdToNew = new();
    public Dictionary<int, int> OldDataSetIdToNew = new();

    /// <summary>
    /// Key: Old FieldId; Value: New FieldId
    /// </summary>
    public Dictionary<int, int> OldFieldIdToNew = new();
    public Dictionary<int, int> OldDashboardIdToNew = new();
    public Dictionary<int, int> OldDashboardItemIdToNew = new();

    /// <summary>
    /// To make it quicker for existing logic to find Ids
    /// Key: Old DataSet Name; Value: New Dataset Name
    /// </summary>
    public Dictionary<string, string> OldDataSetNameToNew = new();

    public Dictionary<int, int> OldExpressionIdToNew = new();
    public Dictionary<int, int> OldItemFieldIdToNew = new();
    public Dictionary<int, int> OldFilterIdToNew = new();
    public Dictionary<int, int> OldImageViewIdToNew = new();
    public Dictionary<int, int> OldButtonViewIdToNew = new();
    public Dictionary<int, int> OldBookmarkIdToNew { get; } = new();
    public Dictionary<Guid, RelationshipTypeUsedInModel> OldAppIdRelationshipTypes = new();


    public List<string> NewApplicationIds = new();
    public List<string> NewDataSourceIds = new();
    public List<string> NewDataSetIds = new();

    public List<string> NewApplicationNames = new();
    public List<string> NewDataSourceNames = new();
    public List<string> NewDataSetNames = new();

    public string[] DataSetNames;
    public List<string> DataSourceNames;


    /// <summary>
    /// Private, so callers must go through the factory and get the names preloaded.
    /// </summary>
    private ImportDataCollections(string[] dataSetNames, List<string> dataSourceNames)
    {
        DataSetNames = dataSetNames;
        DataSourceNames = dataSourceNames;
    }


    /// <summary>
    /// The two queries are awaited one after the other because one EF Core context does not allow
    /// concurrent operations. The name snapshots reflect the database only at creation time.
    /// </summary>
    public static async Task<ImportDataCollections> CreateImportDataCollectionsAsync(ZaldeTecDatabaseContext dbContext,
        CancellationToken cToken = default)
    {
        // Materialized as an array, so this list of names is fixed in size.
        var names = await dbContext.DataSets.Select(s => s.Name).ToArrayAsync(cToken);

        var dataSourceNames = await dbContext.DataSources.Select(s => s.Name).ToListAsync(cToken);

        return new ImportDataCollections(names, dataSourceNames);
    }
}

/// <summary>
/// Pairs an exported data set with its data source view and with the matching database DataSet, if
/// any (null when none). IsValidExistingDataSet can be set after construction, separately from the
/// positional values.
/// </summary>
internal record ImportPreviewDataSetDto(
    DataSet? ExistDataSet,
    DataSourceExportView DataSourceExportView,
    DataSetExportView DataSetExportView)
{
    public bool IsValidExistingDataSet { get; set; }
}
