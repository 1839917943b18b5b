/*
 * Tests that create data sets through the controller on a PostgreSQL table of the test database,
 * wait for the running server's background job to load them into the warehouse, and check the
 * loaded rows with raw SQL. Each test rebuilds the shared source table job_source.sales with its
 * three rows and makes its own data source, so tests don't depend on the order they run in. Loads
 * are awaited by polling the latest transfer record of the data set. The warehouse schema is not
 * fixed, so it is looked up from information_schema by the table name dataset_{id}.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.ApiControllers.Applications;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.Etl;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// Data sets and loading: <c>POST /api/v0/dataset</c> on a table of a PostgreSQL source, with the load
/// started; the Hangfire job of the running server loads it into the warehouse (the same database here);
/// <c>PUT /api/v0/dataset/{id}</c> reloads it.
/// </summary>
[Collection("Server")]
public class DataSetsTests(ServerFixture server)
{
    [Fact]
    public async Task A_data_set_on_a_source_table_is_created_and_loaded_into_the_warehouse()
    {
        await DataJobs.CreateSourceTableAsync("sales");
        await using var scope = await server.CreateScopeAsync();
        var sourceId = await DataJobs.CreatePostgresSourceAsync(scope, "Sales for data sets");

        // load: true asks the create route to start the transfer, so a job record appears for
        // WaitForTransferAsync to poll.
        var id = await CreateSalesDataSetAsync(scope, sourceId, "Sales", load: true);

        var transfer = await DataJobs.WaitForTransferAsync(server, id);
        // The transfer's comment is put in the message so a failed load shows its reason.
        Assert.True(transfer.Status == DataTransferJobStatus.Finished, $"{transfer.Status}: {transfer.Comment}");
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        // Aliases are sorted before comparing, since the query gives no order.
        Assert.Equal(new[] { "amount", "id", "region" },
            (await db.DataSetFields.Where(f => f.EtlTableId == id).Select(f => f.ColumnAlias).ToListAsync()).Order());
        var schema = await DataJobs.WarehouseSchemaAsync(id);
        // Three source rows are loaded; two of them (ids 1 and 3) have the region North.
        Assert.Equal(3, await DataJobs.ScalarAsync($"SELECT count(*) FROM \"{schema}\".dataset_{id}"));
        Assert.Equal(2, await DataJobs.ScalarAsync($"SELECT count(*) FROM \"{schema}\".dataset_{id} WHERE region = 'North'"));
        // After the load the data set's metadata is read from the warehouse table.
        var meta = await db.DataSetMetaInformations.Include(m => m.DataSetTableMetaInformation).SingleAsync(m => m.EtlTableId == id);
        // The meta information's row count of 3 matches the warehouse table, not a value given at
        // creation.
        Assert.Equal(3, meta.DataSetTableMetaInformation!.RowCount);
        // GET /api/v0/dataset/transfers/{job id}: the load's log, each line stamped during the load.
        var log = Assert.IsAssignableFrom<IEnumerable<ViewModels.Etl.DataTransferLogViewModel>>(
            Assert.IsType<OkObjectResult>(await JobControllers.Create<DataSetsApiController>(scope).GetDataTransferLog(transfer.Id)).Value).ToList();
        Assert.NotEmpty(log);
        // Each log line must fall between one minute before the job's start and now.
        Assert.All(log, line => Assert.InRange(line.TimeStamp, transfer.DateStart.AddMinutes(-1), DateTime.UtcNow));

        // PUT /api/v0/dataset/{id} with the load started reloads the data set from the source.
        await DataJobs.ScalarAsync("INSERT INTO job_source.sales VALUES (4, 'East', 1.00) RETURNING id");
        // The stored data set is read with its fields and parameters to rebuild the change request
        // from the saved values.
        var dataSet = await db.DataSets.AsNoTracking().Include(d => d.Fields).Include(d => d.Parameters).SingleAsync(d => d.Id == id);
        var changed = await JobControllers.Create<DataSetsApiController>(scope).ChangeDataSet(new DataSetViewModel
        {
            Id = id,
            Name = dataSet.Name,
            DataSourceId = dataSet.DataSourceId,
            Params = dataSet.Parameters.Where(p => p.Name is "QueryString" or "SchemaName").ToDictionary(p => p.Name, p => p.Value),
            Fields = dataSet.Fields.Select(f => new DataSetFieldViewModel
            {
                Id = f.Id, EtlTableId = id, ColumnName = f.ColumnName, ColumnAlias = f.ColumnAlias, FieldType = f.FieldType, DataType = f.DataType,
            }).ToArray(),
            EtlTransferStart = true,
        }, id, default);
        // The result's value is serialized into the failure message when the change is refused.
        Assert.True(changed is OkObjectResult, System.Text.Json.JsonSerializer.Serialize((changed as ObjectResult)?.Value));
        // The reload runs in the background, so the count is polled every 500 ms, for at most 240
        // tries (two minutes), until it reaches 4.
        for (var i = 0; i < 240 && await DataJobs.ScalarAsync($"SELECT count(*) FROM \"{schema}\".dataset_{id}") != 4; i++)
        {
            await Task.Delay(500);
        }
        // If polling ran out before the fourth row arrived, the test fails here.
        Assert.Equal(4, await DataJobs.ScalarAsync($"SELECT count(*) FROM \"{schema}\".dataset_{id}"));
    }

    [Fact]
    public async Task A_failing_source_query_ends_the_load_as_crashed_and_a_missing_source_is_refused()
    {
        await DataJobs.CreateSourceTableAsync("sales");
        await using var scope = await server.CreateScopeAsync();
        var sourceId = await DataJobs.CreatePostgresSourceAsync(scope, "Sales for failing loads");
        // load: false keeps the create route from starting a transfer, so only the direct call
        // below loads it.
        var id = await CreateSalesDataSetAsync(scope, sourceId, "Sales gone", load: false);
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var query = await db.DataSetParameters.SingleAsync(p => p.EtlTableId == id && p.Name == "QueryString");
        // The query is pointed at a table that doesn't exist in the source, so the load must fail
        // when it runs.
        query.Value = "SELECT * FROM job_source.no_such_table";
        await db.SaveChangesAsync();

        // What the job enqueued by the data set route runs.
        await scope.ServiceProvider.GetRequiredService<IEtlLoadingService>().StartEtlTransferAsync(id, "ZALDETEC", false, true);

        var transfer = await DataJobs.WaitForTransferAsync(server, id);
        // A failed source query ends as Crashed with an end date set; the comment names the
        // missing table.
        Assert.Equal(DataTransferJobStatus.Crashed, transfer.Status);
        Assert.Contains("no_such_table", transfer.Comment);
        Assert.NotNull(transfer.DateEnd);

        // 999999 is taken as a data source id that doesn't exist; creation is refused with 400 and
        // no row is written.
        var missing = await JobControllers.Create<DataSetsApiController>(scope).CreateDataSetAsync(
            new DataSetViewModel { Name = "Nowhere", DataSourceId = 999999, Params = new(), Fields = [] }, default);
        Assert.IsType<BadRequestObjectResult>(missing);
        Assert.False(await db.DataSets.AnyAsync(d => d.Name == "Nowhere"));
    }

    [Fact]
    public async Task A_loaded_data_set_of_an_application_is_deleted_with_its_records()
    {
        await DataJobs.CreateSourceTableAsync("sales");
        await using var scope = await server.CreateScopeAsync();
        var sourceId = await DataJobs.CreatePostgresSourceAsync(scope, "Sales for deletion");
        var id = await CreateSalesDataSetAsync(scope, sourceId, "Sales to delete", load: true);
        Assert.Equal(DataTransferJobStatus.Finished, (await DataJobs.WaitForTransferAsync(server, id)).Status);
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var application = await ModelDataSetup.CreateApplicationAsync(scope, "Model losing a data set");
        // Linking the data set to an application gives it a model link that the delete must remove
        // as well.
        await ModelDataSetup.AddToModelAsync(scope, application, await db.DataSets.AsNoTracking().SingleAsync(d => d.Id == id));

        // DELETE /api/v0/dataset?dataset_id=...: its parameters, load records, meta information and model link go with it.
        await using var request = await server.CreateScopeAsync();
        var result = await JobControllers.Create<DataSetsApiController>(request).DeleteDataSet(id);
        // A null status code is accepted along with 200, as an ObjectResult can leave it unset.
        Assert.True(result.StatusCode is null or 200, System.Text.Json.JsonSerializer.Serialize(result.Value));
        Assert.False(await db.DataSets.AnyAsync(d => d.Id == id));
        Assert.False(await db.DataSetMetaInformations.AnyAsync(m => m.EtlTableId == id));
        Assert.False(await db.ApplicationDataSets.AnyAsync(a => a.DataSetId == id));
    }

    [Fact]
    public async Task Duplicating_an_application_with_its_data_sets_copies_a_loaded_data_set_and_its_warehouse_table()
    {
        await using var scope = await server.CreateScopeAsync();
        // The helper makes a loaded data set with two rows, whose columns are aliased Region and
        // Amount.
        var dataSet = await ModelDataSetup.CreateLoadedDataSetAsync(scope, "DupRows", ("North", 1m), ("South", 2m));
        var application = await ModelDataSetup.CreateApplicationAsync(scope, "Model with a data set to copy");
        await ModelDataSetup.AddToModelAsync(scope, application, dataSet);

        // POST /api/v0/application/duplicate with duplicateDatasets: the loaded data set's warehouse table is copied with its rows.
        var controller = JobControllers.Create<ApplicationsApiController>(scope);
        var (status, body) = JobControllers.Read(await controller.DuplicateApplicationAsync(
            new DuplicatingApplicationViewModel { Id = application.ExternalId, DuplicateDataSets = true }, CancellationToken.None));
        Assert.True(status == 200, body.ToString());

        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        // The copy is found through the duplicated application, whose original external id names
        // the source and whose own id differs; Single requires exactly one such copy.
        var copy = await db.ApplicationDataSets.AsNoTracking().Include(a => a.DataSet).ThenInclude(d => d.Fields)
            .Where(a => a.Application.OriginalExternalId == application.ExternalId && a.Application.ExternalId != application.ExternalId)
            .Select(a => a.DataSet).SingleAsync();
        Assert.NotEqual(dataSet.Id, copy.Id);
        Assert.Equal(["Amount", "Region"], copy.Fields.Select(f => f.ColumnAlias).Order());
        // The copied table is looked up in the source table's schema, so the copy must sit in the
        // same schema.
        var schema = await DataJobs.WarehouseSchemaAsync(dataSet.Id);
        Assert.Equal(2, await DataJobs.ScalarAsync($"SELECT count(*) FROM \"{schema}\".dataset_{copy.Id}"));
        // Only the South row has amount 2, so the sum equals 2 only if the rows were copied with
        // their values.
        Assert.Equal(2, await DataJobs.ScalarAsync($"SELECT sum(\"Amount\") FROM \"{schema}\".dataset_{copy.Id} WHERE \"Region\" = 'South'"));
    }

    /// <summary>
    /// Creates a data set over all of job_source.sales with its three columns typed, optionally
    /// starting the load, and returns the new id.
    /// </summary>
    internal static async Task<int> CreateSalesDataSetAsync(AsyncServiceScope scope, int sourceId, string name, bool load)
    {
        var result = await JobControllers.Create<DataSetsApiController>(scope).CreateDataSetAsync(new DataSetViewModel
        {
            Name = name,
            DataSourceId = sourceId,
            Params = new() { ["QueryString"] = "SELECT * FROM job_source.sales", ["SchemaName"] = "job_source" },
            Fields =
            [
                new() { ColumnName = "id", ColumnAlias = "id", FieldType = DataSetFieldType.Column, DataType = DataSetFieldDataType.Numeric },
                new() { ColumnName = "region", ColumnAlias = "region", FieldType = DataSetFieldType.Column, DataType = DataSetFieldDataType.String },
                new() { ColumnName = "amount", ColumnAlias = "amount", FieldType = DataSetFieldType.Column, DataType = DataSetFieldDataType.Decimal },
            ],
            EtlTransferStart = load,
        }, default);
        // The action's result is serialized into the message if the create is refused.
        Assert.True(result is OkObjectResult, System.Text.Json.JsonSerializer.Serialize((result as ObjectResult)?.Value));
        var ok = (OkObjectResult)result;
        // The id is read from the success envelope's data rather than from the raw result value.
        return Assert.IsType<SuccessWithDataResponse<CreateDataSetResponse>>(ok.Value).Data.Value.Id;
    }
}
