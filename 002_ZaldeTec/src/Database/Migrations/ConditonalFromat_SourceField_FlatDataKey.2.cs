using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250207115215_ConditonalFromat_SourceField_FlatDataKey")]
    public partial class ConditonalFromat_SourceField_FlatDataKey : Migration
    {
    }
}
