/*
 * Registers an Entity Framework Core migration for the ZaldeTec database context; the migration id
 * in the attribute is how EF Core orders migrations and records this one once applied.
 */
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    using System.Text.Json.Nodes;
    using ZaldeTec.DatabaseEntities;
    using ZaldeTec.Shared;

    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251120130909_fix_pascal_case_in_then_json_in_cf")]
    public partial class fix_pascal_case_in_then_json_in_cf : Migration
    {
        /// <summary>
        /// Empty parameterless constructor, so any setup is left to the base Migration class.
        /// </summary>
        public fix_pascal_case_in_then_json_in_cf()
        {
        }
    }
}
