#nullable disable
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Database.Migrations
{
    public partial class FixExplorationDataSchemes : Migration
    {
    }
}
