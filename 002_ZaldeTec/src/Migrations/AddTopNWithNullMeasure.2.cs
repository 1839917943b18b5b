using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    public partial class AddTopNWithNullMeasure : Migration
    {
    }
}
