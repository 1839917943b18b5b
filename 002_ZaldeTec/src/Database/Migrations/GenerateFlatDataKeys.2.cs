/*
 * Registers the GenerateFlatDataKeys migration with EF Core, binding it to ZaldeTecDatabaseContext
 * and its timestamped migration ID through attributes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Database.Migrations
{
    [DbContextAttribute(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250430111227_GenerateFlatDataKeys")]
    public partial class GenerateFlatDataKeys : Migration
    {
        /// <summary>
        /// Public parameterless constructor that adds no setup beyond the base Migration
        /// constructor.
        /// </summary>
        public GenerateFlatDataKeys()
        {
        }
    }
}
