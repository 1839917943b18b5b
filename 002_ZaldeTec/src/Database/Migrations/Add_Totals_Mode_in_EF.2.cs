using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations;

public partial class Add_Totals_Mode_in_EF : Migration
{
}
