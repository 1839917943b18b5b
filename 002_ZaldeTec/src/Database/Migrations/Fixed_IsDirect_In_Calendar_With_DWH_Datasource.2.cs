/*
 * Moves dashboards off one chart datasource and rewrites the SQL template of one datasource, all
 * as raw SQL in the zaldetec schema. Up runs a single batch of updates and deletes in a fixed
 * order, and Down adds no statements.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20251106134936_Fixed_IsDirect_In_Calendar_With_DWH_Datasource")]
    public partial class Fixed_IsDirect_In_Calendar_With_DWH_Datasource : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The dashboards update comes first because its subquery reads
            // zaldetec_datasource_mappings, which the later delete empties for this datasource.
            // Mappings and columns are deleted before the chart datasource row itself, so no
            // remaining row points at the removed id. In sql_query_1, E'\n' inserts line breaks,
            // doubled quotes such as ''YYMMDD'' store one literal quote, and the **…** tokens are
            // kept as literal text. The inner SELECT keeps, per YM, the latest DT from six months
            // before SYSCAL's earliest date up to the **CAL_DATE** value.
            migrationBuilder.Sql(
                @"
                UPDATE zaldetec.zaldetec_dashboards SET date_type = '2'
                WHERE id IN (
                    SELECT dashboard_id FROM zaldetec.zaldetec_datasource_mappings WHERE chart_datasource_id = '6c18e734-dae7-481b-baba-9e3a34e320d4' OR filter_datasource_id = '6c18e734-dae7-481b-baba-9e3a34e320d4'
                );

                UPDATE zaldetec.zaldetec_chart_datasource_columns SET js_path = 'app.MONTH_DATE',
                    display_name = 'app.MONTH_DATE',
                    name_in_data_source = 'app.MONTH_DATE',
                    name_in_dashboard = replace(name_in_dashboard, 'CAL_DATE', 'app.MONTH_DATE'),
                    number_format_string = 'MMM yyyy'
                WHERE chart_datasource_id = '6c18e734-dae7-481b-baba-9e3a34e320d4' AND js_path LIKE '%CAL_DATE%';

                UPDATE zaldetec.zaldetec_chart_datasource_columns SET js_path = 'app.MONTH_DATE_NO_PREV',
                    display_name = 'app.MONTH_DATE_NO_PREV',
                    name_in_data_source = 'app.MONTH_DATE_NO_PREV',
                    name_in_dashboard = replace(name_in_dashboard, 'CAL_DATE_NO_PREV', 'app.MONTH_DATE_NO_PREV'),
                    number_format_string = 'MMM yyyy'
                WHERE chart_datasource_id = '6c18e734-dae7-481b-baba-9e3a34e320d4' AND js_path LIKE '%CAL_DATE_NO_PREV%';

                DELETE FROM zaldetec.zaldetec_datasource_mappings WHERE datasource_id = '6c18e734-dae7-481b-baba-9e3a34e320d4';

                DELETE FROM zaldetec.zaldetec_chart_datasource_columns WHERE chart_datasource_id = '6c18e734-dae7-481b-baba-9e3a34e320d4';

                DELETE FROM zaldetec.zaldetec_chart_datasources WHERE id = '6c18e734-dae7-481b-baba-9e3a34e320d4';

                UPDATE zaldetec.zaldetec_datasources SET
                    sql_query_1 = 'WITH' || E'\n' || '	**meta_fact_type**,' || E'\n' || '	**meta_measure_flags**' || E'\n' || 'SELECT' || E'\n' || '	A.**app.MONTH_ENDING_DATE**,' || E'\n' || '	**VAR_DATAS**' || E'\n' || 'FROM (' || E'\n' || '	SELECT DISTINCT' || E'\n' || '		(D.YM)::varchar AS YM,' || E'\n' || '		MAX(D.DT) AS DT' || E'\n' || '	FROM SYSCAL D' || E'\n' || '	WHERE D.DT >= (SELECT ADD_MONTHS(MIN(DT), -6) FROM SYSCAL) AND D.DT <= TO_DATE(''**CAL_DATE**'', ''YYMMDD'')' || E'\n' || '	GROUP BY YM' || E'\n' || ') X' || E'\n' || 'LEFT JOIN SYSCAL C' || E'\n' || '	ON X.DT = C.DT' || E'\n' || 'LEFT JOIN (' || E'\n' || '	**QUERY_TO_NORMALIZE**' || E'\n' || ') A' || E'\n' || '	ON A.**app.MONTH_ENDING_DATE** = C.CAL_DATE_NO_PREV' || E'\n' || '**DIRECT_WHERE**' || E'\n' || 'WHERE C.CAL_DATE >= TO_DATE(''**CAL_DATE_NO_PREV**'', ''YYMMDD'')' || E'\n' || 'ORDER BY C.CAL_DATE'
                WHERE id = '9e7f867b-ccff-415b-be71-2f9ff7fa0b53';
            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Nothing here re-inserts the deleted rows or restores the earlier sql_query_1 text.
            migrationBuilder.Sql("");
        }
    }
}
