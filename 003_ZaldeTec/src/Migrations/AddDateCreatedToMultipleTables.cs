/*
 * Declares an Entity Framework Core migration whose constructor takes no arguments and does
 * nothing.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Migrations
{
    public partial class AddDateCreatedToMultipleTables : Migration
    {
        public AddDateCreatedToMultipleTables()
        {
        }
    }
}
