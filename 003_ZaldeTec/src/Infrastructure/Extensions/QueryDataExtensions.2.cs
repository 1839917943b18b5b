/*
 * Converts QueryData into an EtlQueryResult. Each result row becomes a dictionary keyed by field
 * ColumnName, with values read from the row position of the FieldData entry whose ColumnAlias
 * matches.
 */
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Etl;
using ZaldeTec.ViewModels.DataSet;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldeTec.Infrastructure.Extensions
{
    public static class QueryDataExtensions
    {
        public static EtlQueryResult ToEtlQueryResult(this QueryData queryData, DataSetFieldViewModel[] inputFields = default(DataSetFieldViewModel[]))
        {
            // Caller-supplied fields may be a subset or a different order; without them every
            // FieldData entry is used in its own order.
            var fields = inputFields ?? queryData.FieldData.Select(s => new DataSetFieldViewModel
            {
                FieldType = s.FieldType,
                ColumnName = s.ColumnName,
                ColumnAlias = s.ColumnAlias,
                DataType = s.DataType
            }).ToArray();

            var result = new EtlQueryResult
            {
                Fields = fields,
                Result = []
            };


            foreach (var row in queryData.QueryResult.Values)
            {
                var rowResult = new Dictionary<string, object>();
                for (int i = 0; i < fields.Length; ++i)
                {
                    // The position is looked up by alias for every cell of every row. An alias not
                    // found in FieldData, or a position past the row's end, leaves that column out
                    // of the row. Two fields sharing a ColumnName make Dictionary.Add throw.
                    var indxField = queryData.FieldData.IndexOf(queryData.FieldData.Find(f => f.ColumnAlias == fields[i].ColumnAlias));
                    if (indxField >= 0 && indxField < row.Length)
                    {
                        rowResult.Add(fields[i].ColumnName, row[indxField]);
                    }
                }

                result.Result.Add(rowResult);
            }

            return result;
        }
    }
}
