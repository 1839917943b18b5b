namespace ZaldeTec.Migrations {
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
    using ZaldeTec.DatabaseContext;

    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250704124657_AuditTablesIndexActionTime")]
    public partial class AuditTablesIndexActionTime : Migration {
    }
}
