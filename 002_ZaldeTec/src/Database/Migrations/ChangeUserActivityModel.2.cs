/*
 * Entity Framework Core migration class, compiled with nullable reference annotations disabled.
 */
#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    public partial class ChangeUserActivityModel : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// Empty body, so construction adds nothing beyond the base Migration class.
        /// </summary>
        public ChangeUserActivityModel()
        {

        }
    }
}
