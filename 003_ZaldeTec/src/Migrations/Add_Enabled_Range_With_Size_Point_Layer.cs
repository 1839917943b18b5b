/*
 * Converts the Size settings of Point layers stored in the jsonb GeoLayers arrays of
 * DashboardItemGeoAnalViewSettings between two shapes: a plain Min/Max pair, and an object whose
 * IsEnabledRange flag chooses between a single ExactValue and a Min/Max range. Up moves data to
 * the flagged shape and Down moves it back. Both use one raw PostgreSQL UPDATE that unpacks each
 * array with jsonb_array_elements and rebuilds it with jsonb_agg. Layers that are not of type
 * Point, or that have no params.Size, go through unchanged.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250812111353_Add_Enabled_Range_With_Size_Point_Layer")]
    public partial class Add_Enabled_Range_With_Size_Point_Layer : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Equal bounds become an exact value; for example, Min 5 and Max 5 give IsEnabledRange
            // false, ExactValue 5, and null Min and Max. Unequal bounds, such as Min 3 and Max 8,
            // give IsEnabledRange true, a null ExactValue, and Min 3 and Max 8. The bounds are
            // cast to int, so a non-integer value makes the statement fail. Empty arrays are
            // excluded because jsonb_agg over no rows returns SQL NULL, which would turn [] into
            // NULL.
            migrationBuilder.Sql(@"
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
            // Size is rebuilt with only Min and Max, so IsEnabledRange and ExactValue are dropped.
            // When IsEnabledRange is false, ExactValue is copied into both bounds, so ExactValue 5
            // gives Min 5 and Max 5. A missing flag makes the comparison NULL, so the ELSE branch
            // keeps the existing Min and Max.
            migrationBuilder.Sql(@"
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
