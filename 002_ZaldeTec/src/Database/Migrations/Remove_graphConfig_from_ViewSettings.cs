using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Database.Migrations
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
    using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Text.Json;

    [DbContext(typeof(global::ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250429092707_Remove_graphConfig_from_ViewSettings")]
    public partial class Remove_graphConfig_from_ViewSettings : Migration
    {
    }
}
