using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

namespace ZaldeTec.Migrations;

[DbContext(typeof(ZaldeTecDatabaseContext))]
[Migration("20250122082753_Rename_IsHidden_Bookmark_to_IsAnalyticalNote")]
public partial class Rename_IsHidden_Bookmark_to_IsAnalyticalNote : Migration
{
}
