/*
 * Declares an Entity Framework Core migration tied to ZaldeTecDatabaseContext by its DbContext
 * attribute and ordered among migrations by the timestamped id in its Migration attribute.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250818161801_ApplicationViewSettingsNowRequiredThemeId")]
    public partial class ApplicationViewSettingsNowRequiredThemeId : Migration
    {
        /// <summary>
        /// Adds nothing to the base constructor, but EF Core needs a public parameterless
        /// constructor to create the migration.
        /// </summary>
        public ApplicationViewSettingsNowRequiredThemeId()
        {
        }
    }
}
