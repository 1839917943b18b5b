using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <summary>
    /// EtlTableToTPH re-added the foreign keys to and from "EtlTables" without their delete rules (NO ACTION; SET NULL
    /// for the data source of a data set), while the model has them cascade as before the move to one table: deleting
    /// a loaded data set (its meta information, parameters, load records, application links) or a data source with
    /// data sets failed on the keys. The keys get the model's rules again (a key's rule cannot be changed in place).
    /// </summary>
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20261214000031_EtlTablesForeignKeysAsModel")]
    public partial class EtlTablesForeignKeysAsModel : Migration
    {
        // Name, table, column, principal table, rule of the model, rule EtlTableToTPH left.
        private static readonly (string Name, string Table, string Column, string Principal, ReferentialAction Model, ReferentialAction Before)[] Keys =
        [
            ("FK_ApplicationDataSets_EtlTables_DataSetId", "ApplicationDataSets", "DataSetId", "EtlTables", ReferentialAction.Cascade, ReferentialAction.NoAction),
            ("FK_DataSetLoadSchedulers_EtlTables_EtlTableId", "DataSetLoadSchedulers", "EtlTableId", "EtlTables", ReferentialAction.Cascade, ReferentialAction.NoAction),
            ("FK_DataSetMetaInformations_EtlTables_EtlTableId", "DataSetMetaInformations", "EtlTableId", "EtlTables", ReferentialAction.Cascade, ReferentialAction.NoAction),
            ("FK_DataSetParameters_EtlTables_EtlTableId", "DataSetParameters", "EtlTableId", "EtlTables", ReferentialAction.Cascade, ReferentialAction.NoAction),
            ("FK_DataSetTransformations_EtlTables_EtlTableId", "DataSetTransformations", "EtlTableId", "EtlTables", ReferentialAction.Cascade, ReferentialAction.NoAction),
            ("FK_DataTransferJobInfos_EtlTables_EtlTableId", "DataTransferJobInfos", "EtlTableId", "EtlTables", ReferentialAction.Cascade, ReferentialAction.NoAction),
            ("FK_SectionAccessTableLoadSchedulers_EtlTables_EtlTableId", "SectionAccessTableLoadSchedulers", "EtlTableId", "EtlTables", ReferentialAction.Cascade, ReferentialAction.NoAction),
            ("FK_SectionAccessTableParameters_EtlTables_EtlTableId", "SectionAccessTableParameters", "EtlTableId", "EtlTables", ReferentialAction.Cascade, ReferentialAction.NoAction),
            ("FK_SectionAccessTableRelationships_EtlTables_SectionAccessTabl~", "SectionAccessTableRelationships", "SectionAccessTableId", "EtlTables", ReferentialAction.Cascade, ReferentialAction.NoAction),
            ("FK_SectionAccessTableTransformations_EtlTables_EtlTableId", "SectionAccessTableTransformations", "EtlTableId", "EtlTables", ReferentialAction.Cascade, ReferentialAction.NoAction),
            ("FK_EtlTables_Applications_ApplicationId", "EtlTables", "ApplicationId", "Applications", ReferentialAction.Cascade, ReferentialAction.NoAction),
            ("FK_EtlTables_DataSources_DataSourceId", "EtlTables", "DataSourceId", "DataSources", ReferentialAction.Cascade, ReferentialAction.NoAction),
            ("FK_EtlTables_DataSources_SectionAccessTable_DataSourceId", "EtlTables", "SectionAccessTable_DataSourceId", "DataSources", ReferentialAction.NoAction, ReferentialAction.SetNull),
        ];

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            foreach (var key in Keys)
            {
                migrationBuilder.DropForeignKey(name: key.Name, table: key.Table);
                migrationBuilder.AddForeignKey(name: key.Name, table: key.Table, column: key.Column,
                    principalTable: key.Principal, principalColumn: "Id", onDelete: key.Model);
            }
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            foreach (var key in Keys)
            {
                migrationBuilder.DropForeignKey(name: key.Name, table: key.Table);
                migrationBuilder.AddForeignKey(name: key.Name, table: key.Table, column: key.Column,
                    principalTable: key.Principal, principalColumn: "Id", onDelete: key.Before);
            }
        }
    }
}
