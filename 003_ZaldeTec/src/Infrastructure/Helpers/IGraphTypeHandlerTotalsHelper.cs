/*
 * Contract that asynchronously fetches totals as a query result, given two logging scope names.
 */
using System.Threading.Tasks;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.Infrastructure.Helpers
{
    public interface IGraphTypeHandlerTotalsHelper
    {
        Task<QueryResult> GetTotalsAsync(string constructLoggingScopeName, string executeLoggingScopeName);
    }
}
