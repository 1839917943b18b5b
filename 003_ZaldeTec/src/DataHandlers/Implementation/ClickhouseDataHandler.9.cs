/*
 * Part of a ClickHouse data handler. It checks that a package's fields all appear in a sample
 * query's fields, reopens the session, and then runs a temp-table query. It also formats prepared
 * values as a parenthesised SQL tuple.
 */
using ClickHouse.Client.ADO;
using ClickHouse.Client.Copy;
using ClickHouse.Client.Types;
using FluentValidation.Results;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Exceptions.Concrete.Field;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.Etl;
using ZaldeTec.ViewModels.DataSet;
using System.Data.Common;
using CT = ZaldeTec.DataHandler.Constants.CustomQueryTokens;

namespace ZaldeTec.DataHandlers.Implementation
{
    public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
    {

        public async Task<QueryData> TransferToTemporaryAsync(
            QueryData firstSampleQueryResult, Func<CancellationToken, Task> reopenSessionAsync, CancellationToken ct)
        {
            // The first row of the sample result serves as the field list, and its count is passed
            // to the package lookup.
            var fieldsData = firstSampleQueryResult.QueryResult[0].ToList();

            var openedQueryFieldsCustomData = await fileDataSourceHandler.GetPackageQueryFieldData(parameters, modifyFilesList.AddFiles, fieldsData.Count);

            // Lookup keys absent from the sample fields are collected with the first tuple item as
            // value; any such key throws before the session is touched.
            var addFieldRes = openedQueryFieldsCustomData.Where(w => !fieldsData.Contains(w.Key)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Item1);
            if (addFieldRes.Any())
            {
                throw new AddFieldException(addFieldRes);
            }
            // The session is reopened only after the field check passes.
            await reopenSessionAsync(ct);
            var queryBuilder = await GetTempTableQuery(dataSourceId, etlTable.Id, alterTable: true, ct: ct);
            var queryResult = await GetQueryData(connection, queryBuilder.ToString(), timeout: 1, ct: ct);
            return queryResult;
        }

        public string ConvertInToSqlExpressionValue(QueryData queryResult, string[] s)
        {
            // Prepared values a and b give "(a, b)".
            return $"({string.Join(", ", ExpressionBuilder.GetPreparedInsertExpressionValues(queryResult.FieldData, s))})";
        }
    }
}
