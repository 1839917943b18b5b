using System.Collections.Generic;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;

namespace ZaldeTec.GraphTypeHandlers.Interfaces
{
    /// <summary>
    /// Интерфейс реализуется графиками, которым необходимо дополнительное всплывающее подсказки
    /// </summary>
    public interface IExtraHintedGraph
    {
        /// <summary>
        /// Hints are built from a single row of result values.
        /// </summary>
        List<CustomHintElement> GetCustomHintsList(string[] row);
    }
}
