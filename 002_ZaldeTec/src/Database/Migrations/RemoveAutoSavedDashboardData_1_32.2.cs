using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations;

/// <inheritdoc />
public partial class RemoveAutoSavedDashboardData_1_32 : Migration
{
}
