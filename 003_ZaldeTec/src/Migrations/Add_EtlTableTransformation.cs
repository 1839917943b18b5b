using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Migrations
{
    public partial class Add_EtlTableTransformation : Migration
    {
    }
}
