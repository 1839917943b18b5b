/*
 * Declares a partial Entity Framework Core migration class with an empty public parameterless
 * constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    public partial class AddApplicationPropertiesForNewQb : Migration
    {
        /// <summary>
        /// Takes no arguments and does no work, so the migration can be created without setup.
        /// </summary>
        public AddApplicationPropertiesForNewQb()
        {
        }
    }
}
