#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
namespace ZaldeTec.Migrations
{
    using global::Microsoft.EntityFrameworkCore.Migrations;

    /// <inheritdoc />
    public partial class FixExplorationsFlatKeys : Migration { }
}
