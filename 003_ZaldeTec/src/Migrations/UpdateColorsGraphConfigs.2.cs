/*
 * Ties a partial Entity Framework Core migration class to the ZaldeTec database context under its
 * migration identifier, with one compiler warning silenced across the file.
 */
#pragma warning disable CS8981
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251108093012_UpdateColorsGraphConfigs")]
    public partial class UpdateColorsGraphConfigs : Migration
    {
        /// <summary>
        /// The empty constructor adds no setup, so building an instance is left to the Migration
        /// base class.
        /// </summary>
        public UpdateColorsGraphConfigs()
        {
        }
    }
}
#pragma warning restore CS8981
