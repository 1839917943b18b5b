/*
 * Turns each query row into a map point with name, latitude, longitude and size, all added to the
 * Categories list of a CommonGraphResult. When a labels config has items, rows are grouped by the
 * label column and each point is named after its group key; otherwise every row becomes a point
 * with an empty name. Each coordinate or size column is found by matching a field's ColumnAlias to
 * the title of the config's first item. A missing or empty config leaves that value as an empty
 * string. The handler's single query string goes out with the data.
 */
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;

namespace ZaldeTec.GraphTypeHandlers.Implementation
{
    public sealed class MapGraphTypeHandler : AbstractGraphTypeHandler
    {
        public override GraphType GraphType => GraphType.map;

        public override Task<BaseGraphResult> GetResultAsync()
        {
            var result = new BaseGraphResult();
            var data = new CommonGraphResult();

            if (DataConfigs.TryGetValue("labels", out var labels) &&
                labels.Data != null && labels.Data.Count > 0)
            {
                // Row values follow FieldData order, so the label column's position comes from
                // matching aliases against the first label item's title.
                var labelIndex = this.QueryResult.QueryData.FieldData
                    .FindIndex(f => f.ColumnAlias == this.DataConfigs["labels"].Data[0].Properties.Title);

                // Grouping drops no rows: rows labelled A, B, A give group A with two rows, then
                // group B. Each row still becomes its own point, so grouping only orders points by
                // the first appearance of their label.
                var grouped = this.QueryResult.QueryData.QueryResult.Values.GroupBy(g => g[labelIndex]);

                foreach (var group in grouped)
                {
                    foreach (var value in group)
                    {
                        var item = new MapLabelElement()
                        {
                            Name = group.Key,
                            Lat = !DataConfigs.TryGetValue("latitudes", out var latitudes) || latitudes.Data.Count == 0
                                ? string.Empty
                                : value[this.QueryResult.QueryData.FieldData.FindIndex(f => f.ColumnAlias == this.DataConfigs["latitudes"].Data[0].Properties.Title)],
                            Lon = !DataConfigs.TryGetValue("longitudes", out var longitudes) || longitudes.Data.Count == 0
                                ? string.Empty
                                : value[this.QueryResult.QueryData.FieldData.FindIndex(f => f.ColumnAlias == this.DataConfigs["longitudes"].Data[0].Properties.Title)],
                            Size = !DataConfigs.TryGetValue("sizes", out var sizes) || sizes.Data.Count == 0
                                ? string.Empty
                                : value[this.QueryResult.QueryData.FieldData.FindIndex(f => f.ColumnAlias == this.DataConfigs["sizes"].Data.FirstOrDefault()?.Properties.Title)]
                        };

                        data.Categories.Add(item);
                    }
                }
            }
            else
            {
                // Without labels, points keep the input row order and all get an empty name.
                foreach (var value in this.QueryResult.QueryData.QueryResult.Values)
                {
                    var item = new MapLabelElement()
                    {
                        Name = string.Empty,
                        Lat = !DataConfigs.TryGetValue("latitudes", out var latitudes) || latitudes.Data.Count == 0
                            ? string.Empty
                            : value[this.QueryResult.QueryData.FieldData.FindIndex(f => f.ColumnAlias == this.DataConfigs["latitudes"].Data[0].Properties.Title)],
                        Lon = !DataConfigs.TryGetValue("longitudes", out var longitudes) || longitudes.Data.Count == 0
                            ? string.Empty
                            : value[this.QueryResult.QueryData.FieldData.FindIndex(f => f.ColumnAlias == this.DataConfigs["longitudes"].Data[0].Properties.Title)],
                        Size = !DataConfigs.TryGetValue("sizes", out var sizes) || sizes.Data.Count == 0
                            ? string.Empty
                            : value[this.QueryResult.QueryData.FieldData.FindIndex(f => f.ColumnAlias == this.DataConfigs["sizes"].Data.FirstOrDefault()?.Properties.Title)]
                    };

                    data.Categories.Add(item);
                }
            }

            result.Data = data;
            // QueryString comes from the base handler, and only that one query is reported.
            result.QueryStrings = new[] { this.QueryString };
            return Task.FromResult(result);
        }

        public override IBaseGraphData GetEmptyGraphData()
        {
            return new CommonGraphResult();
        }
    }
}
