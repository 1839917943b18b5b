#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
using Microsoft.EntityFrameworkCore.Migrations;
#pragma warning restore CA1814 // Prefer jagged arrays over multidimensional


#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    public partial class Add_Missing_EnableFlags_For_HiddenValues_In_Formatting : Migration
    {
    }
}
