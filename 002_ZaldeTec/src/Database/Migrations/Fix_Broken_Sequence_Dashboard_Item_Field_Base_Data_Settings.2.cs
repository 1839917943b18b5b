/*
 * Entity Framework Core migration that changes the link between the members table and the
 * dashboard item field base data settings table. Up drops a sequence, then adds a required uuid
 * column to the members table that references a settings row. It indexes that column and adds a
 * cascading foreign key. Down undoes each step in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250811093426_Fix_Broken_Sequence_Dashboard_Item_Field_Base_Data_Settings")]
    public partial class Fix_Broken_Sequence_Dashboard_Item_Field_Base_Data_Settings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The sequence is dropped first, and Down recreates it last, so the two methods mirror
            // each other.
            migrationBuilder.DropSequence(
                name: "dashboard_item_field_base_data_settings_id_seq");

            // The column is non-nullable, so existing rows receive the supplied default value when
            // it is added.
            migrationBuilder.AddColumn<Guid>(
                name: "Dashboard_Item_Field_Base_Data_SettingsId",
                table: "configuration_members_dashboard_item_field_base_data_settings",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // Indexes the new column for lookups by settings row and for the foreign key added
            // next.
            migrationBuilder.CreateIndex(
                name: "IX_configuration_members_dashboard_item_field_base_data_setti~",
                table: "configuration_members_dashboard_item_field_base_data_settings",
                column: "Dashboard_Item_Field_Base_Data_SettingsId");

            // With cascade, deleting a settings row also deletes every member row that references
            // it.
            migrationBuilder.AddForeignKey(
                name: "FK_configuration_members_dashboard_item_field_base_data_setti~",
                table: "configuration_members_dashboard_item_field_base_data_settings",
                column: "Dashboard_Item_Field_Base_Data_SettingsId",
                principalTable: "configuration_dashboard_item_field_base_data_settings",
                principalColumn: "id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint and index are removed before the column they use is dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_configuration_members_dashboard_item_field_base_data_setti~",
                table: "configuration_members_dashboard_item_field_base_data_settings");

            migrationBuilder.DropIndex(
                name: "IX_configuration_members_dashboard_item_field_base_data_setti~",
                table: "configuration_members_dashboard_item_field_base_data_settings");

            migrationBuilder.DropColumn(
                name: "Dashboard_Item_Field_Base_Data_SettingsId",
                table: "configuration_members_dashboard_item_field_base_data_settings");

            migrationBuilder.CreateSequence<Guid>(
                name: "dashboard_item_field_base_data_settings_id_seq");
        }
    }
}
