/*
 * Graph contract that builds custom hint elements from one row's string values.
 */
using ZaldeTec.SerializationTypes.GraphResults;
using System.Collections.Generic;

namespace ZaldeTec.GraphTypeHandlers.Interfaces;

public interface IExtraHintedGraph
{
    public List<CustomHintElement> GetCustomHintsList(string[] row);
}
