namespace ZaldeTec.Database.Migrations
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Microsoft.EntityFrameworkCore.Metadata;
    using ZaldeTec.Database.DbContext;

    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250708140059_Add_SectionAccessTables")]
    public partial class Add_SectionAccessTables : Migration
    {
    }
}
