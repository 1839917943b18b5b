/*
 * Part of an EF Core migration class, giving it an empty public constructor.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations;

public partial class FixCalendarConditionalFormat : Migration
{
    public FixCalendarConditionalFormat() { }
}
