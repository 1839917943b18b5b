/*
 * Declares an Entity Framework Core migration as a partial class with an empty public
 * parameterless constructor.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    public partial class Add_SectionAccessTableLoadScheduler : Migration
    {
        /// <summary>
        /// Runs only the implicit base Migration constructor and sets nothing else.
        /// </summary>
        public Add_SectionAccessTableLoadScheduler()
        {
        }
    }
}
