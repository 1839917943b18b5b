using System.Collections.Generic;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.GraphTypeHandlers.Interfaces;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.GraphTypeHandlers
{
    /// <summary>
    /// Base for chart handlers whose elements carry extra hints: the hint fields of
    /// <see cref="DataConfigAdditional.ExtraHints"/> are queried as extra columns, and each
    /// element gets the hint values of its row.
    /// </summary>
    public abstract class AbstractExtraHintedGraphTypeHandler : AbstractGraphTypeHandler, IExtraHintedGraph
    {
        protected AbstractExtraHintedGraphTypeHandler(ZaldeTecDatabaseContext db, Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, DashboardItemViewOptionsViewModel viewOptions, QueryResult queryResult, bool exportMode)
            : base(db, dataConfigs, dataConfigAdditional, viewOptions, queryResult, exportMode)
        {
        }

        protected AbstractExtraHintedGraphTypeHandler(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, QueryResult queryResult)
            : base(dataConfigs, dataConfigAdditional, queryResult)
        {
        }

        protected AbstractExtraHintedGraphTypeHandler(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, QueryResult queryResult, Dictionary<string, DataConfigItem> flatDataConfigs, string queryString)
            : base(dataConfigs, dataConfigAdditional, queryResult, flatDataConfigs, queryString)
        {
        }

        protected AbstractExtraHintedGraphTypeHandler()
        {
        }

        /// <summary>
        /// Hints of one result row, in the order of the current hint keys: each read from the column
        /// whose name is the hint's title. Keys without a config or without a column give no hint.
        /// </summary>
        public List<CustomHintElement> GetCustomHintsList(string[] row)
        {
            var customHints = new List<CustomHintElement>();
            var extraHints = DataConfigAdditional?.ExtraHints;
            if (extraHints?.CurrentKeys is null || extraHints.FlatDataConfigs is null || QueryResult?.QueryData is null)
            {
                return customHints;
            }

            var fieldData = QueryResult.QueryData.FieldData;
            foreach (var key in extraHints.CurrentKeys)
            {
                if (!extraHints.FlatDataConfigs.TryGetValue(key, out var customHint))
                {
                    continue;
                }

                var customHintIndex = fieldData.FindIndex(x => x.ColumnName == customHint.Properties.Title);
                if (customHintIndex < 0 || customHintIndex >= row.Length)
                {
                    continue;
                }

                customHints.Add(new CustomHintElement
                {
                    Name = customHint.Properties.FormatName,
                    Value = row[customHintIndex],
                    DataType = fieldData[customHintIndex].DataType.ToString()
                });
            }

            return customHints;
        }
    }
}
