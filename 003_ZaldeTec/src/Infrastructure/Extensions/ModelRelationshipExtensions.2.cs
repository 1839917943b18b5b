/*
 * Extension methods that turn model relationships into an undirected adjacency map of data set
 * ids, and that find the data set at the other end of a relationship. The raw-model overload
 * projects each relationship into a ModelRelationshipDTO, taking data set ids from the fields'
 * EtlTableId, and reuses the DTO overload. The shadow DTO overload repeats the same algorithm for
 * its own type.
 */
using ZaldeTec.Core.DTOs.ModelRelationships;
using ZaldeTec.Models.ModelRelationships;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldeTec.Infrastructure.Extensions
{
    public static class ModelRelationshipExtensions
    {
        public static Dictionary<int, List<int>> GetDataSetsAdjacencyDictionary(this IEnumerable<ModelRelationshipRaw> modelRelationships)
        {
            // The projection is lazy and runs during the loop in the DTO overload; LeftField and
            // RightField must be loaded, since both are dereferenced.
            var modelRelationshipsDto = modelRelationships.Select(x => new ModelRelationshipDTO
            {
                Id = x.Id,
                LeftFieldId = x.LeftFieldId,
                RightFieldId = x.RightFieldId,
                LeftFieldDataSetId = x.LeftField.EtlTableId,
                RightFieldDataSetId = x.RightField.EtlTableId,
            });
            return GetDataSetsAdjacencyDictionary(modelRelationshipsDto);
        }

        public static Dictionary<int, List<int>> GetDataSetsAdjacencyDictionary(this IEnumerable<ModelRelationshipDTO> modelRelationships)
        {
            Dictionary<int, List<int>> result = [];
            // Each relationship adds an edge in both directions, deduplicated with a linear
            // Contains. For example, (1,2), (2,1) and (1,3) give 1:[2,3], 2:[1], 3:[1]. A self
            // relationship (5,5) gives 5:[5] only once, because the second branch finds 5 already
            // listed. An empty input gives an empty dictionary.
            foreach (var modelRelationship in modelRelationships)
            {
                if (!result.ContainsKey(modelRelationship.LeftFieldDataSetId))
                {
                    result[modelRelationship.LeftFieldDataSetId] = [];
                    result[modelRelationship.LeftFieldDataSetId].Add(modelRelationship.RightFieldDataSetId);
                }
                else if (!result[modelRelationship.LeftFieldDataSetId].Contains(modelRelationship.RightFieldDataSetId))
                {
                    result[modelRelationship.LeftFieldDataSetId].Add(modelRelationship.RightFieldDataSetId);
                }
                if (!result.ContainsKey(modelRelationship.RightFieldDataSetId))
                {
                    result[modelRelationship.RightFieldDataSetId] = [];
                    result[modelRelationship.RightFieldDataSetId].Add(modelRelationship.LeftFieldDataSetId);
                }
                else if (!result[modelRelationship.RightFieldDataSetId].Contains(modelRelationship.LeftFieldDataSetId))
                {
                    result[modelRelationship.RightFieldDataSetId].Add(modelRelationship.LeftFieldDataSetId);
                }
            }

            return result;
        }

        /// <summary>
        /// Same adjacency construction as the ModelRelationshipDTO overload, for shadow
        /// relationship DTOs.
        /// </summary>
        public static Dictionary<int, List<int>> GetDataSetsAdjacencyDictionary(this IEnumerable<ShadowModelRelationshipDTO> modelRelationships)
        {
            Dictionary<int, List<int>> result = [];
            foreach (var modelRelationship in modelRelationships)
            {
                if (!result.ContainsKey(modelRelationship.LeftFieldDataSetId))
                {
                    result[modelRelationship.LeftFieldDataSetId] = [];
                    result[modelRelationship.LeftFieldDataSetId].Add(modelRelationship.RightFieldDataSetId);
                }
                else if (!result[modelRelationship.LeftFieldDataSetId].Contains(modelRelationship.RightFieldDataSetId))
                {
                    result[modelRelationship.LeftFieldDataSetId].Add(modelRelationship.RightFieldDataSetId);
                }
                if (!result.ContainsKey(modelRelationship.RightFieldDataSetId))
                {
                    result[modelRelationship.RightFieldDataSetId] = [];
                    result[modelRelationship.RightFieldDataSetId].Add(modelRelationship.LeftFieldDataSetId);
                }
                else if (!result[modelRelationship.RightFieldDataSetId].Contains(modelRelationship.LeftFieldDataSetId))
                {
                    result[modelRelationship.RightFieldDataSetId].Add(modelRelationship.LeftFieldDataSetId);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the data set on the opposite side of the relationship. With left 4 and right 7,
        /// passing 7 returns 4 and passing 4 returns 7. Passing 9 throws ArgumentException. When
        /// both sides share the id, the left check wins and that same id is returned.
        /// </summary>
        public static int GetOtherDataSetId(this ModelRelationshipBase modelRelationship, int dataSetId)
        {
            ArgumentNullException.ThrowIfNull(modelRelationship.LeftField);
            ArgumentNullException.ThrowIfNull(modelRelationship.RightField);
            int otherDataSetId;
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
                throw new ArgumentException("The data set id is not included in model relationship.", nameof(dataSetId));
            }

            return otherDataSetId;
        }
    }
}
