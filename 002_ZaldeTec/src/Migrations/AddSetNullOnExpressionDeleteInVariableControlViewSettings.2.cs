using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    public partial class AddSetNullOnExpressionDeleteInVariableControlViewSettings : Migration
    {
    }
}
