using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContextAttribute(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260415150843_EnableFiltersInContainerTitle")]
    public partial class EnableFiltersInContainerTitle : Migration
    {
    }
}
