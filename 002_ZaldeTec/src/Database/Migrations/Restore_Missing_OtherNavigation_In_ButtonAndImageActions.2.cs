using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations;

public partial class Restore_Missing_OtherNavigation_In_ButtonAndImageActions : Migration
{
}
