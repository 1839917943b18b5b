/*
 * Holds a list of filters plus a group join type defaulting to AND; the constructor keeps the
 * given list reference, not a copy.
 */
using ZaldeTec.Core.Enums;
using System.Collections.Generic;

namespace ZaldeTec.Services.ServiceModel
{
  public sealed record  FilterGroupServiceModel
  {
    public JoinType JoinType { get; set; } = JoinType.AND;
    public List<FilterServiceModel> FilterList { get; set; }

    public FilterGroupServiceModel(List<FilterServiceModel> filterList)
    {
      FilterList = filterList;
    }
  }
}
