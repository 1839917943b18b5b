using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    public partial class Restore_Lost_TextErrorValue_In_Kpi : Migration
    {
    }
}
