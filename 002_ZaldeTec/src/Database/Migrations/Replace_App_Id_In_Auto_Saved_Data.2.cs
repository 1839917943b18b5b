/*
 * Gives this EF Core migration a parameterless constructor that does nothing beyond the base
 * Migration setup.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations;

public partial class Replace_App_Id_In_Auto_Saved_Data : Migration
{
    public Replace_App_Id_In_Auto_Saved_Data()
        : base()
    {
    }
}
