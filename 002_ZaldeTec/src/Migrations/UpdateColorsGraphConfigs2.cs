/*
 * Moves the JSON config stored under one key of each dashboard item's "FlatGraphConfigs" jsonb
 * column to another key, with the target key chosen by graph type. Up runs two UPDATE statements
 * that follow the same pattern. Each statement touches only rows whose column is non-null and
 * holds the source key. The two GraphType sets do not overlap, so each row is rewritten by at most
 * one statement.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Migrations;

[DbContext(typeof(ZaldeTecDatabaseContext))]
[Migration("20251113135414_UpdateColorsGraphConfigs2")]
public partial class UpdateColorsGraphConfigs2 : Migration
{
	/// <summary>
	/// Subtracting the source key first and then concatenating a one-key object leaves the other
	/// keys untouched. If the target key exists and both values are objects, jsonb || merges them,
	/// and the source's fields win on conflict. For example, target {"a":1,"b":2} merged with
	/// source {"b":3} gives {"a":1,"b":3}.
	/// </summary>
	protected override void Up(MigrationBuilder migrationBuilder)
	{
		// Graph types 1 to 4 get the first target key; if that key holds a non-object value, it is
		// simply overwritten by the source value.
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

		// Despite its name, this is the destination key for graph types 5, 22, 24, 26 and 28.
		string oldKey = "011f9ea62e7a4731f1c658a5";

		// Interpolated string: {oldKey} is substituted by C# before the SQL is sent, while the
		// doubled quotes produce PostgreSQL identifier quotes.
		migrationBuilder.Sql($@"
                UPDATE ""DashboardItems""
                SET ""FlatGraphConfigs"" =
                    CASE
                        -- Если новый ключ уже существует, объединяем объекты
                        WHEN ""FlatGraphConfigs"" ? '{oldKey}'
                             AND jsonb_typeof(""FlatGraphConfigs"" -> '{oldKey}') = 'object'
                             AND jsonb_typeof(""FlatGraphConfigs"" -> '3d4d33db5bca19b51d857a75') = 'object'
                        THEN ""FlatGraphConfigs""
                            - '3d4d33db5bca19b51d857a75'
                            || jsonb_build_object(
                                '{oldKey}',
                                (""FlatGraphConfigs"" -> '{oldKey}')
                                || (""FlatGraphConfigs"" -> '3d4d33db5bca19b51d857a75')
                            )
                        -- Если новый ключ не существует или не объект, просто заменяем
                        ELSE ""FlatGraphConfigs""
                            - '3d4d33db5bca19b51d857a75'
                            || jsonb_build_object(
                                '{oldKey}',
                                ""FlatGraphConfigs"" -> '3d4d33db5bca19b51d857a75'
                            )
                    END
                WHERE ""GraphType"" IN (5, 22, 24, 26, 28)
                  AND ""FlatGraphConfigs"" IS NOT NULL
                  AND ""FlatGraphConfigs"" ? '3d4d33db5bca19b51d857a75';
            ");	}

	/// <summary>
	/// Down makes no changes, so rolling back leaves the moved and merged configs as Up wrote them.
	/// </summary>
	protected override void Down(MigrationBuilder migrationBuilder)
	{
	}
}
