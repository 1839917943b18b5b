using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Migrations
{
	/// <inheritdoc />
	public partial class Replace_App_Id_In_Auto_Saved_Data : Migration
	{
	}
}
