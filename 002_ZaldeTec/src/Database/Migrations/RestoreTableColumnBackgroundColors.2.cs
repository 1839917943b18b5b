/*
 * Gives this partial EF Core migration an explicit parameterless constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    public partial class RestoreTableColumnBackgroundColors : Migration
    {
        /// <summary>
        /// Only chains to the base Migration constructor.
        /// </summary>
        public RestoreTableColumnBackgroundColors ()
            : base ()
        {
            
        }
    }
}
