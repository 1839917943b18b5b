/*
 * Uploads a CSV file through FilesApiController by filling the controller's Request.Form with one
 * FormFile, and compares the saved temporary copy byte for byte with the upload. It then builds a
 * CSV data source from the returned file name and a data set on that source, and counts the loaded
 * rows with raw SQL through DataJobs. A second test points a Folder source at a new temporary
 * directory and lists its files of one type. The finally blocks delete the uploaded file and the
 * folder even when an assertion fails.
 */
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Xunit;
using ZaldeTec.ApiControllers;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.ApiControllers.DataSources;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.FilesDTOs;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Services;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.DataSource;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// Data files: <c>POST /api/v0/upload-datafile</c> of a CSV file (FilesApiController), then a CSV data source on
/// it, whose creation loads the file into the warehouse, and a data set on that source loaded by the Hangfire job.
/// </summary>
[Collection("Server")]
public class FilesTests(ServerFixture server)
{
    [Fact]
    public async Task An_uploaded_CSV_file_becomes_a_data_source_loaded_into_the_warehouse()
    {
        await using var scope = await server.CreateScopeAsync();
        var files = JobControllers.Create<FilesApiController>(scope);
        // One header line and three data lines with a trailing newline; the warehouse counts below
        // expect 4 rows, so the header is stored as a row.
        var content = Encoding.UTF8.GetBytes("region,amount\nNorth,10.5\nSouth,20.25\nNorth,5\n");
        // The form has no fields and one file, posted under the form name "file" with the client
        // file name "sales.csv".
        files.Request.Form = new FormCollection(new Dictionary<string, StringValues>(), new FormFileCollection
        {
            new FormFile(new MemoryStream(content), 0, content.Length, "file", "sales.csv"),
        });

        var uploaded = await files.UploadDataFileAsync(DataSourceType.CSV);
        Assert.True(uploaded is OkObjectResult, System.Text.Json.JsonSerializer.Serialize((uploaded as ObjectResult)?.Value));
        // The returned FileName is what the later calls use to find the upload.
        var fileName = Assert.IsType<UploadDataFileResponseDto>(((OkObjectResult)uploaded).Value).FileName;
        // GetTempFilePath turns that name into the path on disk, which the finally block deletes.
        var path = scope.ServiceProvider.GetRequiredService<FilesService>().GetTempFilePath(fileName);
        try
        {
            Assert.Equal(content, await File.ReadAllBytesAsync(path));

            // The source parameters name the uploaded file, a comma delimiter and is_shared set to
            // "False".
            var created = await JobControllers.Create<DataSourcesApiController>(scope).CreateDataSourceAsync(new CreateDataSourceRequest
            {
                Name = "Sales file",
                TypeId = (int)DataSourceType.CSV,
                Params = new() { ["file_name"] = fileName, ["delimiter"] = ",", ["is_shared"] = "False" },
                // File sources are made for data transfer only.
                DatasetCreationRestriction = DatasetCreationRestriction.OnlyDataTransfer,
            });
            Assert.True(created is OkObjectResult, System.Text.Json.JsonSerializer.Serialize((created as ObjectResult)?.Value));
            // The source's Ok value is its new integer id.
            var sourceId = (int)((OkObjectResult)created).Value!;

            // The header row and the three data rows stand in the source's warehouse table.
            var table = DwhTableNameHelper.GetDwhTableName(sourceId);
            // Only the table name comes from DwhTableNameHelper, so its schema is looked up in
            // information_schema before the table can be counted.
            var schema = await DataJobs.ScalarTextAsync($"SELECT table_schema FROM information_schema.tables WHERE table_name = '{table}'");
            // 4 is the header row plus the three data rows.
            Assert.Equal(4, await DataJobs.ScalarAsync($"SELECT count(*) FROM \"{schema}\".\"{table}\""));

            // A data set on the file source, loaded into the warehouse as the data set route starts it.
            var dataSet = await JobControllers.Create<DataSetsApiController>(scope).CreateDataSetAsync(new DataSetViewModel
            {
                Name = "Sales from file",
                DataSourceId = sourceId,
                Params = new(),
                Fields =
                [
                    new() { ColumnName = "Column1", ColumnAlias = "Column1", FieldType = DataSetFieldType.Column, DataType = DataSetFieldDataType.String },
                    new() { ColumnName = "Column2", ColumnAlias = "Column2", FieldType = DataSetFieldType.Column, DataType = DataSetFieldDataType.String },
                ],
                EtlTransferStart = true,
            }, default);
            // The data set is created with EtlTransferStart set, which starts its load; its two
            // string fields are named Column1 and Column2.
            Assert.True(dataSet is OkObjectResult, System.Text.Json.JsonSerializer.Serialize((dataSet as ObjectResult)?.Value));
            var dataSetId = Assert.IsType<SuccessWithDataResponse<CreateDataSetResponse>>(((OkObjectResult)dataSet).Value).Data.Value.Id;
            // WaitForTransferAsync returns the data set's transfer job once it has run, and its
            // status and comment are shown on failure.
            var transfer = await DataJobs.WaitForTransferAsync(server, dataSetId);
            Assert.True(transfer.Status == DataTransferJobStatus.Finished, $"{transfer.Status}: {transfer.Comment}");
            var dataSetSchema = await DataJobs.WarehouseSchemaAsync(dataSetId);
            // The data set's own table, dataset_{id} in its warehouse schema, holds the same 4
            // rows as the source table.
            Assert.Equal(4, await DataJobs.ScalarAsync($"SELECT count(*) FROM \"{dataSetSchema}\".dataset_{dataSetId}"));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task A_folder_source_lists_its_files_of_the_asked_type()
    {
        // CreateTempSubdirectory makes a new uniquely named folder with this prefix, so runs do
        // not share files.
        var folder = Directory.CreateTempSubdirectory("zaldetec_folder_").FullName;
        try
        {
            await File.WriteAllTextAsync(Path.Combine(folder, "north.csv"), "region,amount\nNorth,1\n");
            await File.WriteAllTextAsync(Path.Combine(folder, "south.csv"), "region,amount\nSouth,2\n");
            // The .txt file must be left out of a CSV listing.
            await File.WriteAllTextAsync(Path.Combine(folder, "notes.txt"), "not data");
            await using var scope = await server.CreateScopeAsync();
            var created = await JobControllers.Create<DataSourcesApiController>(scope).CreateDataSourceAsync(new CreateDataSourceRequest
            {
                Name = "Sales folder",
                TypeId = (int)DataSourceType.Folder,
                Params = new() { ["file_name"] = folder },
                DatasetCreationRestriction = DatasetCreationRestriction.OnlyDataTransfer,
            });
            var sourceId = (int)Assert.IsType<OkObjectResult>(created).Value!;

            // GET /api/v0/datasource/{id}/files?datasourceType=CSV: the CSV files in the source's folder.
            var (status, body) = JobControllers.Read(await JobControllers.Create<DataSourcesApiController>(scope).GetFiles(sourceId, DataSourceType.CSV));
            Assert.Equal(200, status);
            // Order() sorts the names, so the assertion does not depend on the order the folder is
            // listed in.
            Assert.Equal(new[] { "north.csv", "south.csv" }, body.GetProperty("data").EnumerateArray().Select(f => f.GetString()).Order());
        }
        finally
        {
            // The recursive delete also removes the three files written above.
            Directory.Delete(folder, true);
        }
    }
}
