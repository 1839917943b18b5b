using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using NetTopologySuite.Geometries;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    public partial class FixFlatInGeoLayers : Migration
    {
    }
}
