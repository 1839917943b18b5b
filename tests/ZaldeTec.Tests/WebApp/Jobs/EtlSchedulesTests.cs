/*
 * Tests EtlApiController's cron schedule actions for a data set. Each test creates the "sales"
 * source table, a PostgreSQL source and an unloaded data set. It then sets a schedule and reads it
 * back through GetEtlScheduler. The effect of a schedule is checked in DataTransferJobInfos: an
 * enabled schedule leaves one Scheduled job row for the data set, and a disabled one leaves none.
 * A request for an unknown data set comes back as a 400 JsonResult.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.ApiControllers.Etl;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.Etl;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>ETL schedules: <c>POST/GET /api/v0/etl-set-cron</c> for a data set (EtlApiController).</summary>
[Collection("Server")]
public class EtlSchedulesTests(ServerFixture server)
{
    [Fact]
    public async Task A_cron_schedule_is_set_and_read_back_for_a_data_set()
    {
        await DataJobs.CreateSourceTableAsync("sales");
        await using var scope = await server.CreateScopeAsync();
        var sourceId = await DataJobs.CreatePostgresSourceAsync(scope, "Sales for schedules");
        var dataSetId = await DataSetsTests.CreateSalesDataSetAsync(scope, sourceId, "Scheduled sales", load: false);

        // "0 3 * * *" fires at minute 0 of hour 3 every day, and TimeZone pins that to UTC.
        var set = await JobControllers.Create<EtlApiController>(scope).CreateOrChangeEtlScheduler(new DataSetSchedulerViewModel
        {
            EtlTableId = dataSetId, CronExpression = "0 3 * * *", Enabled = true, TimeZone = "UTC",
        }, default);
        // On failure, the message is the serialized body of an ObjectResult, or null for any other
        // result type.
        Assert.True(set is OkObjectResult, System.Text.Json.JsonSerializer.Serialize((set as ObjectResult)?.Value));

        var read = await JobControllers.Create<EtlApiController>(scope).GetEtlScheduler(dataSetId, default);
        var schedule = Assert.IsType<DataSetSchedulerViewModel>(Assert.IsType<OkObjectResult>(read).Value);
        // The tuple compares all four fields that were sent, so the schedule round-trips
        // unchanged.
        Assert.Equal((dataSetId, "0 3 * * *", true, "UTC"), (schedule.EtlTableId, schedule.CronExpression, schedule.Enabled, schedule.TimeZone));

        // The next run waits as a scheduled load at 03:00 UTC.
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        // SingleAsync also proves that exactly one waiting load exists for the data set.
        var next = await db.DataTransferJobInfos.SingleAsync(j => j.EtlTableId == dataSetId && j.Status == DataTransferJobStatus.Scheduled);
        // Only the hour and minute are compared, because the date of the next run depends on when
        // the test runs.
        Assert.Equal((3, 0), (next.DateStart.Hour, next.DateStart.Minute));
    }

    [Fact]
    public async Task Disabling_a_schedule_drops_its_waiting_load_and_an_unknown_data_set_is_refused()
    {
        await DataJobs.CreateSourceTableAsync("sales");
        await using var scope = await server.CreateScopeAsync();
        var sourceId = await DataJobs.CreatePostgresSourceAsync(scope, "Sales for disabled schedules");
        var dataSetId = await DataSetsTests.CreateSalesDataSetAsync(scope, sourceId, "Unscheduled sales", load: false);
        // The same schedule is sent twice, enabled and then disabled, so the second call changes
        // an existing schedule instead of creating one.
        foreach (var enabled in new[] { true, false })
        {
            var set = await JobControllers.Create<EtlApiController>(scope).CreateOrChangeEtlScheduler(new DataSetSchedulerViewModel
            {
                EtlTableId = dataSetId, CronExpression = "0 3 * * *", Enabled = enabled, TimeZone = "UTC",
            }, default);
            Assert.IsType<OkObjectResult>(set);
        }

        var read = await JobControllers.Create<EtlApiController>(scope).GetEtlScheduler(dataSetId, default);
        // The stored flag follows the last call, which was false.
        Assert.False(Assert.IsType<DataSetSchedulerViewModel>(Assert.IsType<OkObjectResult>(read).Value).Enabled);
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        // Disabling must remove the Scheduled row created by the first call, not just flip the
        // flag.
        Assert.False(await db.DataTransferJobInfos.AnyAsync(j => j.EtlTableId == dataSetId && j.Status == DataTransferJobStatus.Scheduled));

        // Id 999999 is taken to match no data set in the test database.
        var unknown = await JobControllers.Create<EtlApiController>(scope).CreateOrChangeEtlScheduler(new DataSetSchedulerViewModel
        {
            EtlTableId = 999999, CronExpression = "0 3 * * *", Enabled = true, TimeZone = "UTC",
        }, default);
        // An unknown id is answered with a JsonResult carrying 400, not with a
        // BadRequestObjectResult.
        Assert.Equal(400, Assert.IsType<JsonResult>(unknown).StatusCode);
    }
}
