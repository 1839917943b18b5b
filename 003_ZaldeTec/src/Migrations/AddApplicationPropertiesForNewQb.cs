using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Migrations
{
    public partial class AddApplicationPropertiesForNewQb : Migration
    {
    }
}
