/*
 * Adds two integer restriction columns if they are missing, one to EtlTables and one to
 * DataSources, and then backfills them. DataSources rows first get a restriction type based on
 * their source type. EtlTables rows then get an origin based on their data source's new
 * restriction type, so the four statements must run in this order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20260204081817_AddDatasetCreationRestrictionToDataSource")]
    public partial class AddDatasetCreationRestrictionToDataSource : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The information_schema check turns the ALTER into a no-op when the column already
            // exists, so a rerun does not fail. DEFAULT 0 fills rows that already exist, and later
            // steps treat 0 as not yet set.
            migrationBuilder.Sql(@"    DO $$
    BEGIN
        IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                       WHERE table_name = 'EtlTables'
                            AND column_name = '" + nameof(EtlTable.DatasetCreationRestrictionOrigin) + @"')
        THEN
            ALTER TABLE public.""EtlTables""
            ADD COLUMN """ + nameof(EtlTable.DatasetCreationRestrictionOrigin) + @""" integer NOT NULL DEFAULT 0;
        END IF;
    END $$;", suppressTransaction: false);

            // This uses the same guard for DataSources. Column names come from nameof, so renaming
            // the entity property changes which column the SQL targets.
            migrationBuilder.Sql(@"    DO $$
    BEGIN
        IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                       WHERE table_name = 'DataSources'
                            AND column_name = '" + nameof(DataSource.DatasetCreationRestrictionType) + @"')
        THEN
            ALTER TABLE public.""DataSources""
            ADD COLUMN """ + nameof(DataSource.DatasetCreationRestrictionType) + @""" integer NOT NULL DEFAULT 0;
        END IF;
    END $$;", suppressTransaction: false);

            // Only rows still at 0 are rewritten, so values already set are kept. For example, a
            // source with type 7 gets 2, and one with type 3 gets 1.
            migrationBuilder.Sql(@$"    UPDATE public.""DataSources""
    SET ""{nameof(DataSource.DatasetCreationRestrictionType)}"" = CASE
        WHEN ""{nameof(DataSource.DataSourceType)}"" IN (
            7,
            11,
            13,
            4,
            8,
            12,
            5,
            6,
            9,
            10)
            THEN 2
        ELSE 1
    END
    WHERE ""{nameof(DataSource.DatasetCreationRestrictionType)}"" IS NULL
        OR ""{nameof(DataSource.DatasetCreationRestrictionType)}"" = 0;");

            // This joins each dataset to its data source by DataSourceId. A source with
            // restriction type 1 gives origin 2, and any other type gives 1. Datasets with no
            // matching source keep 0.
            migrationBuilder.Sql(@$"    UPDATE public.""EtlTables"" AS dset
    SET ""{nameof(EtlTable.DatasetCreationRestrictionOrigin)}"" = CASE
        WHEN dsource.""{nameof(DataSource.DatasetCreationRestrictionType)}"" = 1
            THEN 2
        ELSE 1
    END
    FROM public.""DataSources"" AS dsource
    WHERE dset.""{nameof(DataSet.DataSourceId)}"" = dsource.""Id""
        AND (dset.""{nameof(EtlTable.DatasetCreationRestrictionOrigin)}"" IS NULL
            OR dset.""{nameof(EtlTable.DatasetCreationRestrictionOrigin)}"" = 0); -- Обновляем только неинициализированные");
        }
    }
}
