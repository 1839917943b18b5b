using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    public partial class Duplicate_Color_Conditional_Format : Migration
    {
    }
}
