/*
 * Adds shadow-table members to the partial IStorable interface: creating one from left and right
 * column info under a given table name, and listing all existing ones.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.DataHandlers.POCO.ShadowTable;
using ZaldeTec.Models.ETL;

namespace ZaldeTec.DataHandlers;

public partial interface IStorable
{
	Task<ShadowTableDescriptor> CreateRelationshipShadowTableAsync(ColumnInfoForShadowTable leftColumnInfo,
		ColumnInfoForShadowTable rightColumnInfo, string tableName, CancellationToken cToken = default);

	Task<IEnumerable<ShadowTableDescriptor>> FindAllRelationshipShadowTablesAsync(CancellationToken cToken = default);
}
