using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    public partial class Add_HeatMapDataSettings : Migration
    {
    }
}
