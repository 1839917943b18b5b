/*
 * Gives the EtlTableFieldToTPH Entity Framework Core migration class an explicit public
 * parameterless constructor.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    public partial class EtlTableFieldToTPH : Migration
    {
        /// <summary>
        /// Takes no arguments and does nothing beyond the base Migration constructor.
        /// </summary>
        public EtlTableFieldToTPH()
        {
        }
    }
}
