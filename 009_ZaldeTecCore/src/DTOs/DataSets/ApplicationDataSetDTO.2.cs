/*
 * Value record linking a data set id to its direct flag and source.
 */
using ZaldeTec.Core.Models.DataSets;

namespace ZaldeTec.Core.DTOs.DataSets;

public readonly record struct ApplicationDataSetDTO(int DataSetId, bool IsDirect, int DataSourceId);
