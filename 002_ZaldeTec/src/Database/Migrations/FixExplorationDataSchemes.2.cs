#nullable disable
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Shared.Models.ExplorationData;

namespace ZaldeTec.Database.Migrations
{
    public partial class FixExplorationDataSchemes : Migration
    {
    }
}
