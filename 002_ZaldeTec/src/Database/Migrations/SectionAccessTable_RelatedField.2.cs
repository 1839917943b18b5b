#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Database.Migrations;

public partial class SectionAccessTable_RelatedField : Migration
{
}
