using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Database.Migrations;

/// <inheritdoc />
public partial class Add_ConditionalDisplay : Migration
{
}
