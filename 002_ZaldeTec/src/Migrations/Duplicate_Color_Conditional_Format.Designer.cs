using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251218124015_Duplicate_Color_Conditional_Format")]
    partial class Duplicate_Color_Conditional_Format
    {
    }
}
