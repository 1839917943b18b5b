using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251027135733_DataSetBaseFieldMetaInformation_EtlTableField")]
    public partial class DataSetBaseFieldMetaInformation_EtlTableField : Migration
    {
    }
}
