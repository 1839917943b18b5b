#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace ZaldeTec.Migrations
{
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using ZaldeTec.DatabaseContext;

    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250708142753_SectionAccessTable_Application_Relation")]
    public partial class SectionAccessTable_Application_Relation : Migration
    {
    }
}

#pragma warning restore CA1814 // Prefer jagged arrays over multidimensional
