using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using ZaldeTec.ApiControllers.Models;
using ZaldeTec.ViewModels.Model;
using Xunit;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.ETL.Providers;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// An application in the admin's personal folder and data sets loaded into the warehouse, made through the program's
/// services as the data source, data set and application routes make them: a PostgreSQL data source on the test
/// database, a data set per source table (columns region text, amount numeric, renamed Region and Amount by the data
/// set's rename transformations, so each field's ColumnName is the source column and its ColumnAlias the warehouse
/// column, as the data set route receives them), its ETL load, the application.
/// </summary>
public static class ModelDataSetup
{
    public static ClaimsPrincipal User(AsyncServiceScope scope)
        => scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext!.User;

    /// <summary>A source table with the given rows, a PostgreSQL data source and a data set on it, loaded into the warehouse.</summary>
    public static async Task<DataSet> CreateLoadedDataSetAsync(AsyncServiceScope scope, string name, params (string Region, decimal Amount)[] rows)
    {
        var sp = scope.ServiceProvider;
        string table = "src_" + name.ToLowerInvariant();
        await using (var connection = new NpgsqlConnection(ServerFixture.ConnectionString))
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            command.CommandText = $"DROP TABLE IF EXISTS {table}; CREATE TABLE {table} (region text, amount numeric);";
            await command.ExecuteNonQueryAsync();
            foreach (var (region, amount) in rows)
            {
                command.CommandText = $"INSERT INTO {table} VALUES (@r, @a)";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("r", region);
                command.Parameters.AddWithValue("a", amount);
                await command.ExecuteNonQueryAsync();
            }
        }

        var source = await sp.GetRequiredService<IDataSourceService>().CreateDataSourceAsync(new CreateDataSourceRequest
        {
            Name = name + " source",
            TypeId = (int)DataSourceType.PostgreSQL,
            Params = DataJobs.SourceParams(),
        }, User(scope));
        Assert.True(source.Status == StatusOperation.Success, source.Exception?.ToString());

        var created = await sp.GetRequiredService<IDataSetsService>().CreateDataSetAsync(new DataSetViewModel
        {
            Name = name,
            DataSourceId = source.Result,
            Params = new() { ["QueryString"] = $"SELECT region, amount FROM {table}", ["SchemaName"] = "public" },
            Fields =
            [
                new() { ColumnName = "region", ColumnAlias = "Region", FieldType = DataSetFieldType.Column, DataType = DataSetFieldDataType.String },
                new() { ColumnName = "amount", ColumnAlias = "Amount", FieldType = DataSetFieldType.Column, DataType = DataSetFieldDataType.Numeric },
            ],
            Transformations =
            [
                new() { TransformationType = DataSetTransformationType.rename, SortOrder = 1, TransformationParams = new() { ColumnName = "region", ColumnAlias = "region", OldName = "region", NewName = "Region" } },
                new() { TransformationType = DataSetTransformationType.rename, SortOrder = 2, TransformationParams = new() { ColumnName = "amount", ColumnAlias = "amount", OldName = "amount", NewName = "Amount" } },
            ],
        }, User(scope), CancellationToken.None);
        Assert.True(created.Status == StatusOperation.Success, created.Exception?.ToString());

        var userId = await sp.GetRequiredService<IUsersService>().GetCurrentUserIdAsync();
        // What the background job enqueued by the data set route runs.
        await sp.GetRequiredService<IEtlLoadingService>().StartEtlTransferAsync(created.Result.Id, userId, false, true);

        // The loader leaves the rows in table dataset_{id} of the storage schema it records (DwhSchema, kept quoted).
        var schema = await sp.GetRequiredService<IDwhSchemasProvider>().GetEtlTableStorageSchemaNameAsync(created.Result.Id);
        await using (var connection = new NpgsqlConnection(ServerFixture.ConnectionString))
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            command.CommandText = $"SELECT count(*) FROM {schema}.dataset_{created.Result.Id}";
            Assert.Equal(rows.Length, Convert.ToInt32(await command.ExecuteScalarAsync()));
        }

        var db = sp.GetRequiredService<ZaldeTecDatabaseContext>();
        return await db.DataSets.AsNoTracking().Include(d => d.Fields).SingleAsync(d => d.Id == created.Result.Id);
    }

    /// <summary>An application in the admin's personal folder, made as <c>POST /api/v0/application</c> makes it.</summary>
    public static async Task<Application> CreateApplicationAsync(AsyncServiceScope scope, string name)
    {
        var sp = scope.ServiceProvider;
        var userId = await sp.GetRequiredService<IUsersService>().GetCurrentUserIdAsync();
        var db = sp.GetRequiredService<ZaldeTecDatabaseContext>();
        var folder = await db.Directories.AsNoTracking().SingleAsync(d => d.OwnerId == userId && d.DirectoryType == DirectoryType.Personal);
        var created = await sp.GetRequiredService<ApplicationManagerService>()
            .CreateApplicationAsync(new ApplicationViewModel { DirectoryId = folder.Id, Name = name, Description = name }, userId, userId);
        Assert.True(created.IsSuccess, created.Exception?.ToString());
        return await db.Applications.AsNoTracking().SingleAsync(a => a.Id == created.Result.Id);
    }

    /// <summary>Adds the data sets to the application's model as <c>POST /api/v0/model</c> does.</summary>
    public static async Task AddToModelAsync(AsyncServiceScope scope, Application application, params DataSet[] dataSets)
    {
        var controller = JobControllers.Create<ModelsApiController>(scope);
        var result = await controller.SaveApplicationDataSets(new ApplicationDataSetsViewModel
        {
            ApplicationId = application.ExternalId,
            DataSets = dataSets.Select((d, i) => new ApplicationDataSetViewModel { Id = d.Id, X = 300 * i, Y = 0, Width = 200, Height = 150 }).ToList(),
        });
        Assert.True(controller.Response.StatusCode == 200, Json(result.Value));
    }

    public static int StatusOf(IActionResult result) => (result as IStatusCodeActionResult)?.StatusCode ?? 200;

    public static string Json(object? value) => JsonSerializer.Serialize(value);
}
