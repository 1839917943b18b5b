#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace ZaldeTec.Migrations
{
    /// <summary>
    ///     Add font, fontSize, hAlignement, vAlignement in GraphConfig table 1 purpose : to be used in the Filters component.
    ///     Provide filters the ability to configure indivually font family, font size, and vertical and horizontal alignment.
    /// </summary>
    public partial class UpdateFiltersFontAndSizeGraphConfig : Migration
    {
    }
}
