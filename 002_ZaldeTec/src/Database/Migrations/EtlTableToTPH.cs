/*
 * Merges the SectionAccessTables and DataSets tables into one EtlTables table for PostgreSQL
 * through Npgsql, with a Discriminator column telling the two kinds of row apart. Up first drops
 * the foreign keys that point at either old table, renames SectionAccessTables to EtlTables and
 * reshapes its columns and keys. It then runs raw SQL to tag and move the existing rows, copy the
 * DataSets rows in with their Ids kept, drop DataSets, prune orphaned metadata and resync the Id
 * sequence. The foreign keys are re-created against EtlTables only after the data is in place, so
 * the steps must run in this order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.Models.Enums;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20251029113114_EtlTableToTPH")]
    public partial class EtlTableToTPH : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // These keys are dropped first because they reference the table being renamed or
            // DataSets, which is dropped later while nothing may still point at it; each is
            // re-created near the end against EtlTables on the same column.
            migrationBuilder.DropForeignKey(
                name: "FK_ApplicationDataSets_DataSets_DataSetId",
                table: "ApplicationDataSets");

            migrationBuilder.DropForeignKey(
                name: "FK_DataSetFields_DataSets_EtlTableId",
                table: "DataSetFields");

            migrationBuilder.DropForeignKey(
                name: "FK_DataSetLoadSchedulers_DataSets_EtlTableId",
                table: "DataSetLoadSchedulers");

            migrationBuilder.DropForeignKey(
                name: "FK_DataSetParameters_DataSets_EtlTableId",
                table: "DataSetParameters");

            migrationBuilder.DropForeignKey(
                name: "FK_DataSetTransformations_DataSets_EtlTableId",
                table: "DataSetTransformations");

            migrationBuilder.DropForeignKey(
                name: "FK_DataTransferJobInfos_DataSets_EtlTableId",
                table: "DataTransferJobInfos");

            migrationBuilder.DropForeignKey(
                name: "FK_SectionAccessTableDataTransferJobInfos_SectionAccessTables_~",
                table: "SectionAccessTableDataTransferJobInfos");

            migrationBuilder.DropForeignKey(
                name: "FK_SectionAccessTableFields_SectionAccessTables_EtlTableId",
                table: "SectionAccessTableFields");

            migrationBuilder.DropForeignKey(
                name: "FK_SectionAccessTableLoadSchedulers_SectionAccessTables_EtlTab~",
                table: "SectionAccessTableLoadSchedulers");

            migrationBuilder.DropForeignKey(
                name: "FK_SectionAccessTableParameters_SectionAccessTables_EtlTableId",
                table: "SectionAccessTableParameters");

            migrationBuilder.DropForeignKey(
                name: "FK_SectionAccessTableRelationships_SectionAccessTables_Section~",
                table: "SectionAccessTableRelationships");

            // The two keys owned by SectionAccessTables itself are dropped as well, so they can be
            // re-created further down under EtlTables names.
            migrationBuilder.DropForeignKey(
                name: "FK_SectionAccessTables_Applications_ApplicationId",
                table: "SectionAccessTables");

            migrationBuilder.DropForeignKey(
                name: "FK_SectionAccessTables_DataSources_DataSourceId",
                table: "SectionAccessTables");

            migrationBuilder.DropForeignKey(
                name: "FK_SectionAccessTableTransformations_SectionAccessTables_EtlTa~",
                table: "SectionAccessTableTransformations");

            // SubDatasetTreeNodes referenced DataSets through DatasetId; its replacement key
            // points at EtlTables and works because copied datasets keep their Ids.
            migrationBuilder.DropForeignKey(
                name: "FK_SubDatasetTreeNodes_DataSets_DatasetId",
                table: "SubDatasetTreeNodes");

            // The primary key is dropped before the rename and re-added as PK_EtlTables, so the
            // constraint name follows the new table name.
            migrationBuilder.DropPrimaryKey(
                name: "PK_SectionAccessTables",
                table: "SectionAccessTables");

            migrationBuilder.RenameTable(
                name: "SectionAccessTables",
                newName: "EtlTables");

            // Only the index names change to match the new table; the indexed columns stay the
            // same.
            migrationBuilder.RenameIndex(
                name: "IX_SectionAccessTables_DataSourceId",
                table: "EtlTables",
                newName: "IX_EtlTables_DataSourceId");

            migrationBuilder.RenameIndex(
                name: "IX_SectionAccessTables_ApplicationId",
                table: "EtlTables",
                newName: "IX_EtlTables_ApplicationId");

            // ApplicationId becomes nullable because the insert from DataSets lists no
            // ApplicationId, so every copied dataset row gets null there.
            migrationBuilder.AlterColumn<int>(
                name: "ApplicationId",
                table: "EtlTables",
                type: "integer",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "integer");

            // Id stops drawing from EtlTableSequence and becomes an identity column by default;
            // "by default" still accepts explicit Id values, which the copy from DataSets needs to
            // keep each dataset's Id, and the column's own sequence is resynced after that copy.
            migrationBuilder.AlterColumn<int>(
                name: "Id",
                table: "EtlTables",
                type: "integer",
                nullable: false,
                oldDefaultValueSql: "nextval('\"EtlTableSequence\"')",
                oldClrType: typeof(int),
                oldType: "integer")
                .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

            // Description, Name and IsDirect are nullable because the former section-access rows
            // have no values for them; the copied dataset rows fill them.
            migrationBuilder.AddColumn<string>(
                name: "Description",
                table: "EtlTables",
                type: "text",
                nullable: true);

            // The empty-string default only satisfies NOT NULL for the existing rows; the raw SQL
            // below overwrites it with 'SectionAccessTable' for those rows and 'DataSet' for
            // copied ones, both within 21 characters.
            migrationBuilder.AddColumn<string>(
                name: "Discriminator",
                table: "EtlTables",
                type: "character varying(21)",
                maxLength: 21,
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<bool>(
                name: "IsDirect",
                table: "EtlTables",
                type: "boolean",
                nullable: true);

            // Existing section-access rows get 0 from the default; copied dataset rows get their
            // own value, or 0 where it was null.
            migrationBuilder.AddColumn<DatasetCreationRestrictionOrigin>(
                name: "DatasetCreationRestrictionOrigin",
                table: "EtlTables",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "Name",
                table: "EtlTables",
                type: "text",
                nullable: true);

            // Holds the data source of section-access rows apart from DataSourceId, which after
            // the data move is filled only for dataset rows.
            migrationBuilder.AddColumn<int>(
                name: "SectionAccessTable_DataSourceId",
                table: "EtlTables",
                type: "integer",
                nullable: true);

            // The key is in place before the copy, so a DataSets Id equal to an existing
            // section-access Id makes the insert fail and stops the migration.
            migrationBuilder.AddPrimaryKey(
                name: "PK_EtlTables",
                table: "EtlTables",
                column: "Id");

            // Also created before the copy: duplicate dataset names make the insert fail, while
            // the null names of section-access rows don't clash, since PostgreSQL treats nulls as
            // distinct in a unique index.
            migrationBuilder.CreateIndex(
                name: "IX_EtlTables_Name",
                table: "EtlTables",
                column: "Name",
                unique: true);

            // The raw SQL after this index runs in a fixed order. The update has no WHERE clause,
            // so it must run while the table holds only former section-access rows: it moves their
            // DataSourceId into SectionAccessTable_DataSourceId, clears DataSourceId and tags
            // them. The DO block adds DatasetCreationRestrictionOrigin to DataSets only when
            // absent, so the later select never names a missing column; a column added that way
            // reads null, which coalesce turns into 0.
            migrationBuilder.CreateIndex(
                name: "IX_EtlTables_SectionAccessTable_DataSourceId",
                table: "EtlTables",
                column: "SectionAccessTable_DataSourceId");
            
            // Сначала копируем DataSourceId в SectionAccessTable_DataSourceId (так как для EtlTable это было поле DataSourceId, а для SectionAccessTable - это поле источника данных)
            // После этого - удаляем DataSourceId, чтобы ETL-таблица не была привязана к источнику данных.
            migrationBuilder.Sql("update \"EtlTables\"\n" +
                                   "set \"SectionAccessTable_DataSourceId\" = \"DataSourceId\",\n" +
                                   "    \"DataSourceId\"                    = null,\n" +
                                   "    \"Discriminator\"                   = 'SectionAccessTable';");
            // Добавляю в таблицу DataSets новую колонку в явном виде: почему-то не хотела появляться новая колонка из миграции.
            migrationBuilder.Sql(
                @"    DO $$
    BEGIN
        IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                       WHERE table_name = 'DataSets'
                            AND column_name = 'DatasetCreationRestrictionOrigin')
        THEN
            ALTER TABLE public.""DataSets""
            ADD COLUMN ""DatasetCreationRestrictionOrigin"" integer;
        END IF;
    END $$;");
            // Копируем датасеты из DataSets в EtlTables
            migrationBuilder.Sql(
                @"insert into ""EtlTables"" (""Id"",
                         ""Name"",
                         ""Description"",
                         ""DataSourceId"",
                         ""OwnerId"",
                         ""CreateDate"",
                         ""DateModified"",
                         ""ModifiedBy"",
                         ""Type"",
                         ""IsDirect"",
                         ""DatasetCreationRestrictionOrigin"",
                         ""Discriminator"")
select ""Id"",
       ""Name"",
       ""Description"",
       ""DataSourceId"",
       ""OwnerId"",
       ""CreateDate"",
       ""DateModified"",
       ""ModifiedBy"",
       ""Type"",
       ""IsDirect"",
       coalesce(""DatasetCreationRestrictionOrigin"", 0), -- если null, то выставляем неопределенный статус, чтобы дальнейшая миграция его обновила в явном виде.
       'DataSet'
from ""DataSets"";");

            // Удаляем старую таблицу "DataSets"
            migrationBuilder.DropTable(
                name: "DataSets");

            // Удаляем секвенцию "EtlTableSequence", так как больше она не нужна.
            migrationBuilder.DropSequence(
                name: "EtlTableSequence");
            
            // Удаляем информации о старых схемах, так как они больше недействительны из-за смены поля Id сущности ETL-таблицы.
            migrationBuilder.Sql(
"""
delete
from "DataSetMetaInformations" DMI
where DMI."EtlTableId" not in (select ET."Id" from "EtlTables" ET);
""");
            
            // Обновляю значение секвенции "EtlTables_Id_seq", чтобы она соответствовала максимальному Id в таблице.
            migrationBuilder.Sql(
"""
alter sequence "EtlTables_Id_seq" minvalue 0 start 0;
select setval(pg_get_serial_sequence('"EtlTables"', 'Id'), (select coalesce(max("Id"), 0) from "EtlTables"), true);
""");
            
            // The keys are re-created only after the cleanup above. DataSetMetaInformations rows
            // whose EtlTableId matches no EtlTables Id are deleted so their new key can be added.
            // The Id sequence is set to the largest Id with is_called true, so the next generated
            // Id is one above it: max 42 gives 43, and an empty table yields 0, which the lowered
            // minvalue allows, so the first Id is 1.
            migrationBuilder.AddForeignKey(
                name: "FK_ApplicationDataSets_EtlTables_DataSetId",
                table: "ApplicationDataSets",
                column: "DataSetId",
                principalTable: "EtlTables",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_DataSetFields_EtlTables_EtlTableId",
                table: "DataSetFields",
                column: "EtlTableId",
                principalTable: "EtlTables",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_DataSetLoadSchedulers_EtlTables_EtlTableId",
                table: "DataSetLoadSchedulers",
                column: "EtlTableId",
                principalTable: "EtlTables",
                principalColumn: "Id");

            // This key is new rather than a replacement, and adding it succeeds only because the
            // orphaned rows were deleted above.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSetMetaInformations_EtlTables_EtlTableId",
                table: "DataSetMetaInformations",
                column: "EtlTableId",
                principalTable: "EtlTables",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_DataSetParameters_EtlTables_EtlTableId",
                table: "DataSetParameters",
                column: "EtlTableId",
                principalTable: "EtlTables",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_DataSetTransformations_EtlTables_EtlTableId",
                table: "DataSetTransformations",
                column: "EtlTableId",
                principalTable: "EtlTables",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_DataTransferJobInfos_EtlTables_EtlTableId",
                table: "DataTransferJobInfos",
                column: "EtlTableId",
                principalTable: "EtlTables",
                principalColumn: "Id");

            // ApplicationId is now nullable, so dataset rows with null here pass this key.
            migrationBuilder.AddForeignKey(
                name: "FK_EtlTables_Applications_ApplicationId",
                table: "EtlTables",
                column: "ApplicationId",
                principalTable: "Applications",
                principalColumn: "Id");

            // DataSourceId now links only dataset rows, because the update set it to null on every
            // section-access row after copying the value across.
            migrationBuilder.AddForeignKey(
                name: "FK_EtlTables_DataSources_DataSourceId",
                table: "EtlTables",
                column: "DataSourceId",
                principalTable: "DataSources",
                principalColumn: "Id");

            // Deleting a data source sets this column to null on the section-access rows that use
            // it, while the keys here that pass no delete rule keep the default action.
            migrationBuilder.AddForeignKey(
                name: "FK_EtlTables_DataSources_SectionAccessTable_DataSourceId",
                table: "EtlTables",
                column: "SectionAccessTable_DataSourceId",
                principalTable: "DataSources",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);

            migrationBuilder.AddForeignKey(
                name: "FK_SectionAccessTableDataTransferJobInfos_EtlTables_EtlTableId",
                table: "SectionAccessTableDataTransferJobInfos",
                column: "EtlTableId",
                principalTable: "EtlTables",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_SectionAccessTableFields_EtlTables_EtlTableId",
                table: "SectionAccessTableFields",
                column: "EtlTableId",
                principalTable: "EtlTables",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_SectionAccessTableLoadSchedulers_EtlTables_EtlTableId",
                table: "SectionAccessTableLoadSchedulers",
                column: "EtlTableId",
                principalTable: "EtlTables",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_SectionAccessTableParameters_EtlTables_EtlTableId",
                table: "SectionAccessTableParameters",
                column: "EtlTableId",
                principalTable: "EtlTables",
                principalColumn: "Id");

            // This key uses the SectionAccessTableId column rather than EtlTableId, matching the
            // column that table already has.
            migrationBuilder.AddForeignKey(
                name: "FK_SectionAccessTableRelationships_EtlTables_SectionAccessTabl~",
                table: "SectionAccessTableRelationships",
                column: "SectionAccessTableId",
                principalTable: "EtlTables",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_SectionAccessTableTransformations_EtlTables_EtlTableId",
                table: "SectionAccessTableTransformations",
                column: "EtlTableId",
                principalTable: "EtlTables",
                principalColumn: "Id");

            // With the explicit NoAction, PostgreSQL rejects deleting an EtlTables row that a
            // SubDatasetTreeNodes row still references.
            migrationBuilder.AddForeignKey(
                name: "FK_SubDatasetTreeNodes_EtlTables_DatasetId",
                table: "SubDatasetTreeNodes",
                column: "DatasetId",
                principalTable: "EtlTables",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }
    }
}
