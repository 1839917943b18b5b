using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    public partial class Rename_IsHidden_Bookmark_to_IsAnalyticalNote : Migration
    {
    }
}
