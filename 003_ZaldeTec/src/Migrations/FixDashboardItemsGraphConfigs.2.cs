/*
 * Declares part of an Entity Framework Core migration class, supplying only an empty public
 * parameterless constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    public partial class FixDashboardItemsGraphConfigs : Migration
    {
        /// <summary>
        /// Does nothing beyond the implicit call to the base Migration constructor.
        /// </summary>
        public FixDashboardItemsGraphConfigs()
        {
        }
    }
}
