using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;
using ZaldeTec.ApiControllers.DataSources;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.DataSource;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// What the data source, data set and ETL job tests share: controllers made in a request scope of the
/// running server, a source table in the test database, and a PostgreSQL data source pointing at it.
/// </summary>
internal static class DataJobs
{
    /// <summary>The connection form of a PostgreSQL data source on the test database.</summary>
    public static Dictionary<string, string> SourceParams(string password = "zaldetec") => new()
    {
        ["UserId"] = "zaldetec",
        ["Password"] = password,
        ["Host"] = "localhost",
        ["Port"] = "5432",
        ["Database"] = ServerFixture.Database,
    };

    /// <summary>Creates (again) the table <c>job_source.{table}</c> with three sales rows.</summary>
    public static async Task CreateSourceTableAsync(string table)
    {
        await using var connection = new NpgsqlConnection(ServerFixture.ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = $"""
            CREATE SCHEMA IF NOT EXISTS job_source;
            DROP TABLE IF EXISTS job_source.{table};
            CREATE TABLE job_source.{table} (id integer, region text, amount numeric(10,2));
            INSERT INTO job_source.{table} VALUES (1, 'North', 10.50), (2, 'South', 20.25), (3, 'North', 5.00);
            """;
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>Creates a PostgreSQL data source on the test database as <c>POST /api/v0/datasource</c> does; returns its id.</summary>
    public static async Task<int> CreatePostgresSourceAsync(AsyncServiceScope scope, string name)
    {
        var result = await JobControllers.Create<DataSourcesApiController>(scope).CreateDataSourceAsync(new CreateDataSourceRequest
        {
            Name = name,
            TypeId = (int)DataSourceType.PostgreSQL,
            Params = SourceParams(),
        });
        return (int)Assert.IsType<OkObjectResult>(result).Value!;
    }

    /// <summary>Waits (up to two minutes) for the latest load of the data set to end, as the Hangfire job records it.</summary>
    public static async Task<DataTransferJobInfo> WaitForTransferAsync(ServerFixture server, int dataSetId)
    {
        for (var i = 0; i < 240; i++)
        {
            await using (var scope = server.Factory.Services.CreateAsyncScope())
            {
                var info = await scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>().DataTransferJobInfos
                    .Where(j => j.EtlTableId == dataSetId).OrderByDescending(j => j.Id).FirstOrDefaultAsync();
                if (info is { Status: not (DataTransferJobStatus.InProgress or DataTransferJobStatus.Scheduled) })
                {
                    return info;
                }
            }
            await Task.Delay(500);
        }
        throw new TimeoutException($"the load of data set {dataSetId} did not end");
    }

    /// <summary>The warehouse schema that holds the table <c>dataset_{id}</c>.</summary>
    public static async Task<string> WarehouseSchemaAsync(int dataSetId)
    {
        await using var connection = new NpgsqlConnection(ServerFixture.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand("SELECT table_schema FROM information_schema.tables WHERE table_name = @name", connection);
        command.Parameters.AddWithValue("name", $"dataset_{dataSetId}");
        return (string)(await command.ExecuteScalarAsync() ?? throw new InvalidOperationException($"no table dataset_{dataSetId}"));
    }

    public static async Task<string?> ScalarTextAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(ServerFixture.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        return (string?)await command.ExecuteScalarAsync();
    }

    public static async Task<long> ScalarAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(ServerFixture.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        return Convert.ToInt64(await command.ExecuteScalarAsync());
    }
}
