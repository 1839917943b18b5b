#region

using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using ZaldeTec.DatabaseContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#endregion

#nullable disable

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251205130533_AddTopNWithNullMeasure")]
    public partial class AddTopNWithNullMeasure : Migration
    {
    }
}
