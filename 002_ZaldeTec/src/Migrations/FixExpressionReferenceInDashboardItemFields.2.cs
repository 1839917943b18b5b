#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    public partial class FixExpressionReferenceInDashboardItemFields : Migration
    {
    }
}
