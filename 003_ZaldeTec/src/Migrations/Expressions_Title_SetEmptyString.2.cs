#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    public partial class Expressions_Title_SetEmptyString : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
