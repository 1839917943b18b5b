using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace ZaldeTec.Migrations {
    [DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20251211162152_Fill_ReferenceLines_IsEnabledByConditions")]
    public partial class Fill_ReferenceLines_IsEnabledByConditions : Migration
    {
    }
}
