using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Migrations;

/// <inheritdoc />
public partial class NavigateAction_Cascade_delete_by_Dashboard : Migration
{
}
