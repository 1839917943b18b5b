#nullable disable

using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace ZaldeTec.Migrations
{
    public partial class AddUniqConstrainOnApplicationDataSources : Migration
    {
    }
}
