using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250818161801_ApplicationViewSettingsNowRequiredThemeId")]
    partial class ApplicationViewSettingsNowRequiredThemeId
    {
    }
    
}
