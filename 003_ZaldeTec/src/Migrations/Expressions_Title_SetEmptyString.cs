using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251219121736_Expressions_Title_SetEmptyString")]
    public partial class Expressions_Title_SetEmptyString : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Сброс автогенерированных названий у простых мер
            migrationBuilder.Sql(@"
                DO $$
                BEGIN
                    IF EXISTS (
                        SELECT 1
                        FROM information_schema.columns
                        WHERE table_name = 'DashboardItemMeasures'
                        AND column_name = 'IsSimple'
                    ) THEN
                        UPDATE ""Expressions"" e
                        SET ""Title"" = ''
                        WHERE EXISTS (
                            SELECT 1
                            FROM ""DashboardItemMeasures"" dim
                            JOIN ""ExpressionFieldReferences"" efr ON dim.""ExpressionId"" = efr.""ExpressionId""
                            JOIN ""EtlTableFields"" etf ON etf.""Id"" = efr.""DataSetFieldId""
                                AND etf.""ColumnAlias"" = e.""Title""
                            WHERE dim.""ExpressionId"" = e.""Id""
                              AND dim.""IsSimple"" = true
                        );
                    END IF;
                END $$;
            ", suppressTransaction: false);

            // Удаление неиспользуемого свойства IsSimple
            migrationBuilder.Sql(@"
                ALTER TABLE ""DashboardItemMeasures""
                DROP COLUMN IF EXISTS ""IsSimple"";
            ", suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Откат изменений не предусмотрен
        }
    }
}
