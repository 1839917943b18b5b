/*
 * Pairs one dimension filter with its join type, AND unless given, and can produce a copy of
 * itself.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Repositories.RepositoryModel;
using System;

namespace ZaldeTec.Services.ServiceModel
{
  public sealed record FilterServiceModel : ZaldeTec.Core.Interfaces.Common.ICloneable<FilterServiceModel>
  {
    public JoinType JoinType { get; set; }
    public DimensionFilterRepositoryModel DimensionFilter { get; set; }
    public FilterServiceModel(DimensionFilterRepositoryModel dimensionFilter, JoinType joinType = JoinType.AND)
    {
      DimensionFilter = dimensionFilter;
      JoinType = joinType;
    }

    /// <summary>
    /// Copying is delegated entirely to the common mapper, so what gets duplicated depends on
    /// MapToFilterServiceModel.
    /// </summary>
    public FilterServiceModel DeepCopy()
    {
      return CommonMapper.MapToFilterServiceModel(this);
    }
  }
}
