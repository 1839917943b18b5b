/*
 * Moves the JSONB entry under one key of the FlatGraphConfigs column in DashboardItems to another
 * key, choosing the target key by GraphType. The two UPDATE statements run in order when the
 * migration is applied. They touch disjoint GraphType sets, so neither sees the other's rows. Down
 * is empty.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251113135414_UpdateColorsGraphConfigs2")]
    public partial class UpdateColorsGraphConfigs2 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {   
            // Handles GraphType 1–4. In the SQL, ? tests for a top-level key and - removes it, and
            // both bind tighter than ||. The source entry is therefore dropped before the rebuilt
            // target entry is merged back in. When both values are objects, the jsonb || merge
            // lets source fields win on shared names: target {"a":1,"b":2} with source {"b":3}
            // becomes {"a":1,"b":3}. Otherwise the target is overwritten by the source value,
            // whatever it held. Rows lacking the source key are skipped, so a second run changes
            // nothing.
            migrationBuilder.Sql(@"
                UPDATE ""DashboardItems""
                SET ""FlatGraphConfigs"" =
                    CASE
                        -- Если новый ключ уже существует, объединяем объекты
                        WHEN ""FlatGraphConfigs"" ? 'e9a599c392a96c9db0fc18e9'
                             AND jsonb_typeof(""FlatGraphConfigs"" -> 'e9a599c392a96c9db0fc18e9') = 'object'
                             AND jsonb_typeof(""FlatGraphConfigs"" -> '3d4d33db5bca19b51d857a75') = 'object'
                        THEN ""FlatGraphConfigs""
                            - '3d4d33db5bca19b51d857a75'
                            || jsonb_build_object(
                                'e9a599c392a96c9db0fc18e9',
                                (""FlatGraphConfigs"" -> 'e9a599c392a96c9db0fc18e9')
                                || (""FlatGraphConfigs"" -> '3d4d33db5bca19b51d857a75')
                            )
                        -- Если новый ключ не существует или не объект, просто заменяем
                        ELSE ""FlatGraphConfigs""
                            - '3d4d33db5bca19b51d857a75'
                            || jsonb_build_object(
                                'e9a599c392a96c9db0fc18e9',
                                ""FlatGraphConfigs"" -> '3d4d33db5bca19b51d857a75'
                            )
                    END
                WHERE ""GraphType"" IN (2, 3, 4, 1)
                  AND ""FlatGraphConfigs"" IS NOT NULL
                  AND ""FlatGraphConfigs"" ? '3d4d33db5bca19b51d857a75';
            ");
            // The next statement is the same rewrite as above for another GraphType set, with this
            // key interpolated into the verbatim string. Literal braces added to that SQL would
            // need doubling, and quotes stay doubled as in the first statement.
            const string targetKey = "011f9ea62e7a4731f1c658a5";

            // Заменяем ключ '3d4d33db5bca19b51d857a75' -> '011f9ea62e7a4731f1c658a5'
            // в FlatGraphConfigs для GraphType = 5, 22, 24, 26, 28.
            // Если целевой ключ уже существует, объединяем объекты.
            migrationBuilder.Sql($@"
                UPDATE ""DashboardItems""
                SET ""FlatGraphConfigs"" =
                    CASE
                        -- Если новый ключ уже существует, объединяем объекты
                        WHEN ""FlatGraphConfigs"" ? '{targetKey}'
                             AND jsonb_typeof(""FlatGraphConfigs"" -> '{targetKey}') = 'object'
                             AND jsonb_typeof(""FlatGraphConfigs"" -> '3d4d33db5bca19b51d857a75') = 'object'
                        THEN ""FlatGraphConfigs""
                            - '3d4d33db5bca19b51d857a75'
                            || jsonb_build_object(
                                '{targetKey}',
                                (""FlatGraphConfigs"" -> '{targetKey}')
                                || (""FlatGraphConfigs"" -> '3d4d33db5bca19b51d857a75')
                            )
                        -- Если новый ключ не существует или не объект, просто заменяем
                        ELSE ""FlatGraphConfigs""
                            - '3d4d33db5bca19b51d857a75'
                            || jsonb_build_object(
                                '{targetKey}',
                                ""FlatGraphConfigs"" -> '3d4d33db5bca19b51d857a75'
                            )
                    END
                WHERE ""GraphType"" IN (5, 22, 24, 26, 28)
                  AND ""FlatGraphConfigs"" IS NOT NULL
                  AND ""FlatGraphConfigs"" ? '3d4d33db5bca19b51d857a75';
            ");
        }


        

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {

        }
    }
}
