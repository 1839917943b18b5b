using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    public partial class AddOrderIndex : Migration
    {
    }
}
