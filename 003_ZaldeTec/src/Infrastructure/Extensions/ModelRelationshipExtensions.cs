using ZaldeTec.Core.DTOs.ModelRelationships;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.Database.Entities.ETL;

namespace ZaldeTec.Infrastructure.Extensions;

/// <summary>
/// Helpers that turn model relationships into dataset connectivity.
/// </summary>
public static class ModelRelationshipExtensions
{
    /// <summary>
    /// Converting a array of model relationship to dictionary
    /// </summary>
    /// <param name="modelRelationships">A array of model relationship</param>
    /// <returns>Dictionary where key - data set id, value - list of data set ids, those datas sets connted to data set with key</returns>
    public static Dictionary<int, List<int>> GetDataSetsAdjacencyDictionary(this IEnumerable<ModelRelationshipRaw> modelRelationships)
    {
        // LeftField and RightField must be loaded, since their EtlTableId values are used as
        // dataset ids. The projection is enumerated lazily by the DTO overload.
        return GetDataSetsAdjacencyDictionary(modelRelationships.Select(x => new ModelRelationshipDTO { Id = x.Id, LeftFieldId = x.LeftFieldId, RightFieldId = x.RightFieldId,
            LeftFieldDataSetId = x.LeftField.EtlTableId, RightFieldDataSetId = x.RightField.EtlTableId}));
    }
    
    /// <summary>
    /// Converting a array of model relationship dto to dictionary
    /// </summary>
    /// <param name="modelRelationships">A array of model relationship dto</param>
    /// <returns>Dictionary where key - data set id, value - list of data set ids, those datas sets connted to data set with key</returns>
    public static Dictionary<int, List<int>> GetDataSetsAdjacencyDictionary(this IEnumerable<ModelRelationshipDTO> modelRelationships)
    {
        // Builds an undirected adjacency map. Each relationship adds both directions, and repeated
        // pairs are skipped. For example, 1–2, 2–3 and 2–1 give {1:[2], 2:[1,3], 3:[2]}. A self
        // relation 5–5 gives {5:[5]}. Empty input gives an empty dictionary, and datasets without
        // relationships have no key.
        var result = new Dictionary<int, List<int>>();
        foreach (var relationship in modelRelationships)
        {
            if (!result.ContainsKey(relationship.LeftFieldDataSetId))
            {
                result[relationship.LeftFieldDataSetId] = new List<int>();
                result[relationship.LeftFieldDataSetId].Add(relationship.RightFieldDataSetId);
            }
            else if (!result[relationship.LeftFieldDataSetId].Contains(relationship.RightFieldDataSetId))
            {
                result[relationship.LeftFieldDataSetId].Add(relationship.RightFieldDataSetId);
            }

            if (!result.ContainsKey(relationship.RightFieldDataSetId))
            {
                result[relationship.RightFieldDataSetId] = new List<int>();
                result[relationship.RightFieldDataSetId].Add(relationship.LeftFieldDataSetId);
            }
            else if (!result[relationship.RightFieldDataSetId].Contains(relationship.LeftFieldDataSetId))
            {
                result[relationship.RightFieldDataSetId].Add(relationship.LeftFieldDataSetId);
            }
        }

        return result;
    }

    /// <summary>
    /// Converting a array of shadow model relationship dto to dictionary
    /// </summary>
    /// <param name="modelRelationships">A array of shadow model relationship dto</param>
    /// <returns>Dictionary where key - data set id, value - list of data set ids, those datas sets connted to data set with key</returns>
    public static Dictionary<int, List<int>> GetDataSetsAdjacencyDictionary(this IEnumerable<ShadowModelRelationshipDTO> modelRelationships)
    {
        // This uses the same logic as the ModelRelationshipDTO overload, so both give identical
        // maps for the same pairs.
        var result = new Dictionary<int, List<int>>();
        foreach (var relationship in modelRelationships)
        {
            if (!result.ContainsKey(relationship.LeftFieldDataSetId))
            {
                result[relationship.LeftFieldDataSetId] = new List<int>();
                result[relationship.LeftFieldDataSetId].Add(relationship.RightFieldDataSetId);
            }
            else if (!result[relationship.LeftFieldDataSetId].Contains(relationship.RightFieldDataSetId))
            {
                result[relationship.LeftFieldDataSetId].Add(relationship.RightFieldDataSetId);
            }

            if (!result.ContainsKey(relationship.RightFieldDataSetId))
            {
                result[relationship.RightFieldDataSetId] = new List<int>();
                result[relationship.RightFieldDataSetId].Add(relationship.LeftFieldDataSetId);
            }
            else if (!result[relationship.RightFieldDataSetId].Contains(relationship.LeftFieldDataSetId))
            {
                result[relationship.RightFieldDataSetId].Add(relationship.LeftFieldDataSetId);
            }
        }

        return result;
    }

    /// <summary>
    /// Returns dataset id from a pair of connected datasets other than the given id
    /// </summary>
    /// <param name="modelRelationship">A model relationship</param> 
    /// <param name="dataSetId">Id of the dataset from connected data sets</param>
    /// <returns>The id of the dataset from connected data sets other than the given id</returns>
    /// <exception cref="ArgumentException"></exception>
    public static int GetOtherDataSetId(this ModelRelationshipBase modelRelationship, int dataSetId)
    {
       
#pragma warning disable CA1062 // Validate arguments of public methods
         // Both fields must be loaded. A missing one throws ArgumentNullException naming that
         // field.
         ArgumentNullException.ThrowIfNull(modelRelationship.LeftField, $"{nameof(modelRelationship)}.{nameof(modelRelationship.LeftField)}");
#pragma warning restore CA1062 // Validate arguments of public methods
        ArgumentNullException.ThrowIfNull(modelRelationship.RightField, $"{nameof(modelRelationship)}.{nameof(modelRelationship.RightField)}");
        int otherDataSetId;
        // The left side is tested first, so a relationship between a dataset and itself returns
        // dataSetId.
        if (modelRelationship.LeftField.EtlTableId == dataSetId)
        {
            otherDataSetId = modelRelationship.RightField.EtlTableId;
        }
        else if (modelRelationship.RightField.EtlTableId == dataSetId)
        {
            otherDataSetId = modelRelationship.LeftField.EtlTableId;
        }
        else
        {
            // Thrown when dataSetId is on neither side of the relationship.
            throw new ArgumentException($"The data set id is not included in model relationship.", nameof(dataSetId));
        }
        return otherDataSetId;
    }
}
