namespace ZaldeTec.Core.Enums.External
{
    /// <summary>
    /// Numbering starts at 1, so an unset field of this type equals none of GeoServer, Point or
    /// Line.
    /// </summary>
    public enum ExternalGeoMapVisualizationStructureItemType
    {
        /// <summary>
        /// для хранения настроек внешнего источника картографических данных
        /// </summary>
        GeoServer = 1,
        /// <summary>
        /// для хранения настроек визуального представления данных в виде отдельных точек на карте
        /// </summary>
        Point = 2,
        /// <summary>
        /// для хранения настроек визуального представления данных в виде линий на карте
        /// </summary>
        Line = 3,
    }
}
