using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Migrations
{
#pragma warning disable CA1814 // Предпочитайте использовать вложенные массивы вместо многомерных
#pragma warning disable CA1861 // Избегайте статических массивов для констант
#pragma warning disable CA2211 // Поля, не являющиеся константами, не должны быть видимыми
#pragma warning disable IDE1006 // Стили именования
    /// <inheritdoc />
    public partial class UpdateExpressionFieldReferenceForSql : Migration
    {
    }
}
