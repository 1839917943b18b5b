/*
 * Kinds of geo map structure items, numbered from 1. Point's display name is PointsForm rather
 * than Point.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Models.DashboardItem.Geo.Enums;

public enum GeoMapVisualizationStructureItemType
{
    [Display(Name = "GeoServer")] GeoServer = 0x1,
    [Display(Name = "PointsForm")] Point = 0x2,
    [Display(Name = "Line")] Line = 0x3
}
