using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Desteklenmeyen çok boyutlu diziler, dizi yerine iç içe diziler tercih edilir

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    public partial class DataSetBaseFieldMetaInformation_EtlTableField : Migration
    {
    }
}
