/*
 * Holds the changing state shared by all steps of one application import. It keeps the dataset and
 * datasource names that exist when the import starts, old-to-new ID maps for each imported entity
 * kind, and lists that collect new IDs, new names, image paths and errors. Instances can only be
 * built through CreateImportDataCollectionsAsync, which loads the existing names from the database
 * first. The maps start empty and are filled as entities are inserted. Later steps index into
 * them, so the steps that fill them must run first.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Services.ApplicationServices.ApplicationImporting;

public sealed class ImportDataCollections
{
    /// <summary>
    /// This is a snapshot taken at creation, and this class does not refresh it when the import
    /// adds datasets.
    /// </summary>
    public string[] DataSetNames;
    public List<string> DataSourceNames;
    /// <summary>
    /// The property is get-only, but the dictionary itself can still be changed, and the importers
    /// fill it by adding entries.
    /// </summary>
    public Dictionary<int, int> OldBookmarkIdToNew { get; } = new();
    public Dictionary<int, int> ExistingDatasetIds { get; set; } = new();

    public List<string> ImagesPaths = [];
    public List<ErrorResponse> ErrorResponses = [];

    // Application
    public Dictionary<Guid, Guid> OldAppIdToNew = [];

    // Datasource
    public Dictionary<int, int> OldDataSourceIdToNew = [];

    // Dataset
    public Dictionary<int, int> OldDataSetIdToNew = [];

    // Field
    public Dictionary<int, int> OldFieldIdToNew = [];

    // Dashboard
    public Dictionary<int, int> OldDashboardIdToNew = [];

    // DashboardItem
    public Dictionary<int, int?> OldDashboardItemIdToNew = [];

    // Dataset
    public Dictionary<string, string> OldDataSetNameToNew = [];

    // Expression
    public Dictionary<int, int> OldExpressionIdToNew = [];

    // Item Field
    public Dictionary<int, int> OldItemFieldIdToNew = [];

    // Filter
    public Dictionary<int, int> OldFilterIdToNew = [];

    // Image View
    public Dictionary<int, int> OldImageViewIdToNew = [];

    // Button View
    public Dictionary<int, int> OldButtonViewIdToNew = [];

    // Application RelationType
    public Dictionary<Guid, RelationshipTypeUsedInModel> OldAppIdRelationshipTypes = [];

    // NewIds
    public List<string> NewApplicationIds = [];
    public List<string> NewDataSourceIds = [];
    public List<string> NewDataSetIds = [];

    // NewNames
    public List<string> NewApplicationNames = [];
    public List<string> NewDataSourceNames = [];
    public List<string> NewDataSetNames = [];

    /// <summary>
    /// Being private, this constructor forces callers through the async factory, so the name lists
    /// are always loaded.
    /// </summary>
    private ImportDataCollections(string[] dataSetNames, List<string> dataSourceNames)
    {
        DataSetNames = dataSetNames;
        DataSourceNames = dataSourceNames;
    }

    public static async Task<ImportDataCollections> CreateImportDataCollectionsAsync(ZaldeTecDatabaseContext dbContext, CancellationToken cToken = default)
    {
        // The two queries are awaited one after another, because an EF Core context does not allow
        // operations to run at the same time.
        string[] dataSetNames = await dbContext.DataSets.Select(s => s.Name).ToArrayAsync(cToken);
        List<string> dataSourceNames = await dbContext.DataSources.Select(s => s.Name).ToListAsync(cToken);
        return new ImportDataCollections(dataSetNames, dataSourceNames);
    }
}
