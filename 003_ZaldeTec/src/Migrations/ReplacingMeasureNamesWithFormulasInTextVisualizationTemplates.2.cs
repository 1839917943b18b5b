using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251219132317_ReplacingMeasureNamesWithFormulasInTextVisualizationTemplates")]
    public partial class ReplacingMeasureNamesWithFormulasInTextVisualizationTemplates : Migration
    {
    }
}
