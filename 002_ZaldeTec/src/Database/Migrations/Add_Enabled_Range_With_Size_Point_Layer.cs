/*
 * Reshapes the params.Size object of Point layers stored in the jsonb array column GeoLayers of
 * DashboardItemGeoAnalViewSettings, using PostgreSQL JSON operators in raw SQL. Up turns each
 * Min/Max pair into an object carrying IsEnabledRange, ExactValue, Min and Max, and Down folds
 * that shape back into a plain Min/Max pair. Both rebuild every array element by element and
 * update only rows whose GeoLayers is neither null nor an empty array. Elements whose type is not
 * Point, or that have no params.Size, are copied back unchanged.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Database.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250812111353_Add_Enabled_Range_With_Size_Point_Layer")]
    public partial class Add_Enabled_Range_With_Size_Point_Layer : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Equal bounds become an exact value: Min 5, Max 5 gives IsEnabledRange false,
            // ExactValue 5, and JSON null for Min and Max, while Min 3, Max 8 gives IsEnabledRange
            // true, ExactValue null, Min 3, Max 8. If either bound is missing, the equality test
            // yields SQL NULL, so the range branch is taken and the missing side ends up null.
            // Values that are not integer text make the int cast fail and abort the whole update.
            // jsonb_set replaces the entire Size object, so any other keys inside it are dropped.
            migrationBuilder.Sql(
                @"
                    UPDATE ""DashboardItemGeoAnalViewSettings""
                    SET ""GeoLayers"" = (
                        SELECT jsonb_agg(
                            CASE
                                WHEN elem->>'type' = 'Point'
                                     AND elem #> '{params,Size}' IS NOT NULL THEN
                                    jsonb_set(
                                        elem,
                                        '{params,Size}',
                                        CASE
                                            WHEN (elem #>> '{params,Size,Min}')::int = (elem #>> '{params,Size,Max}')::int
                                            THEN jsonb_build_object(
                                                'IsEnabledRange', false,
                                                'ExactValue', (elem #>> '{params,Size,Min}')::int,
                                                'Min', to_jsonb(NULL::int),
                                                'Max', to_jsonb(NULL::int)
                                            )
                                            ELSE jsonb_build_object(
                                                'IsEnabledRange', true,
                                                'ExactValue', to_jsonb(NULL::int),
                                                'Min', to_jsonb((elem #>> '{params,Size,Min}')::int),
                                                'Max', to_jsonb((elem #>> '{params,Size,Max}')::int)
                                            )
                                        END
                                    )
                                ELSE
                                    elem
                            END
                        )
                        FROM jsonb_array_elements(""GeoLayers"") AS elem
                    )
                    WHERE ""GeoLayers"" IS NOT NULL
                      AND ""GeoLayers"" <> '[]'::jsonb;
                    ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only an explicit IsEnabledRange of false copies ExactValue into both bounds, so
            // ExactValue 5 gives Min 5 and Max 5. A true or missing flag compares to NULL rather
            // than true and falls through to the range branch, which keeps Min and Max as they
            // are. Either way IsEnabledRange and ExactValue are removed. This means a row that was
            // converted by Up returns to its original bounds.
            migrationBuilder.Sql(
                @"
                    UPDATE ""DashboardItemGeoAnalViewSettings""
                    SET ""GeoLayers"" = (
                        SELECT jsonb_agg(
                            CASE
                                WHEN elem->>'type' = 'Point'
                                     AND elem #> '{params,Size}' IS NOT NULL THEN
                                    jsonb_set(
                                        elem,
                                        '{params,Size}',
                                        CASE
                                            WHEN (elem #>> '{params,Size,IsEnabledRange}')::boolean = false THEN
                                                jsonb_build_object(
                                                    'Min', (elem #>> '{params,Size,ExactValue}')::int,
                                                    'Max', (elem #>> '{params,Size,ExactValue}')::int
                                                )
                                            ELSE
                                                jsonb_build_object(
                                                    'Min', (elem #>> '{params,Size,Min}')::int,
                                                    'Max', (elem #>> '{params,Size,Max}')::int
                                                )
                                        END
                                    )
                                ELSE
                                    elem
                            END
                        )
                        FROM jsonb_array_elements(""GeoLayers"") AS elem
                    )
                    WHERE ""GeoLayers"" IS NOT NULL
                      AND ""GeoLayers"" <> '[]'::jsonb;
                    ");
        }
    }
}
