/*
 * Builds the context's model on Npgsql and checks four things: every DbSet's entity is mapped, the
 * DDL script generates, EnsureCreated succeeds on a local PostgreSQL database, and the dashboard
 * item action types share one table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Xunit;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Tests.Database;

public class ZaldeTecDatabaseContextModelTests
{
    [Fact]
    public void Builds_and_validates_the_model_of_every_entity_on_Npgsql()
    {
        using var context = ContextFactory.Create();

        // Model building runs every configuration and EF's validation (keys, relationships,
        // inheritance, owned and JSON columns); it throws on the first fault.
        var model = context.GetService<IDesignTimeModel>().Model;

        // The entity list comes from the context's DbSet<> properties by reflection, so a newly
        // added set is checked without changing this test.
        var entityTypes = typeof(ZaldeTecDatabaseContext).GetProperties()
            .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
            .Select(p => p.PropertyType.GetGenericArguments()[0]);
        Assert.All(entityTypes, type => Assert.NotNull(model.FindEntityType(type)));

        // The relational model as PostgreSQL DDL: every table, column type, key and foreign key resolves.
        var script = context.Database.GenerateCreateScript();
        // GenerateCreateScript needs no connection. The audit history table appears in the script,
        // so it is mapped as an entity of this model.
        Assert.Contains("CREATE TABLE \"DashboardItems\"", script);
        Assert.Contains("CREATE TABLE \"__EFMigrationsHistoryAudit\"", script);
    }

    [Fact]
    public void Creates_the_whole_schema_on_PostgreSQL()
    {
        using var context = ContextFactory.Create(database: "zaldetec_tests_schema");
        // EnsureCreated returns false if the database already exists, so deleting it first lets
        // the assertion require a fresh creation.
        context.Database.EnsureDeleted();

        try
        {
            Assert.True(context.Database.EnsureCreated());
            // Counting rows runs one query against the new schema, which shows that both the
            // connection and the table work.
            Assert.Equal(0, context.DashboardItems.Count());
        }
        finally
        {
            context.Database.EnsureDeleted();
        }
    }

    [Fact]
    public void Keeps_dashboard_item_actions_of_every_kind_in_one_table()
    {
        using var context = ContextFactory.Create();
        var model = context.GetService<IDesignTimeModel>().Model;

        // All three types resolve to a single table name, the table-per-hierarchy layout, and rows
        // are told apart by the DashboardItemActionType discriminator column.
        var tables = new[] { typeof(DashboardItemAction), typeof(DashboardItemBookmarkAction), typeof(NavigationAction) }
            .Select(type => model.FindEntityType(type)!.GetTableName())
            .Distinct();

        Assert.Equal(["DashboardItemAction"], tables);
        Assert.Equal("DashboardItemActionType", model.FindEntityType(typeof(DashboardItemAction))!.FindDiscriminatorProperty()!.Name);
    }
}
