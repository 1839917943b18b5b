using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.DataHandlers;

/// <summary>
/// Class for working with Data Warehouse part
/// </summary>
public partial interface IStorable
{
	/// <summary>
	/// Resolves the storage schema name of an EtlTable from its id.
	/// </summary>
	Task<string> GetEtlTableStorageSchemaNameAsync(int etlTableId, CancellationToken cToken = default);
}
