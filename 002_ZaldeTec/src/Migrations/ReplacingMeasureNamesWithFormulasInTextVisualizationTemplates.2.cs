#nullable disable
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Core.Query.Definitions;
using ZaldeTec.Database.DbContext;

#pragma warning disable CA1861 // Avoid constant arrays as arguments
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
#pragma warning disable CA1859 // makes it harder to read here

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251219132317_ReplacingMeasureNamesWithFormulasInTextVisualizationTemplates")]
    public partial class ReplacingMeasureNamesWithFormulasInTextVisualizationTemplates : Migration
    {
    }
}
