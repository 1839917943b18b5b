/*
 * Common shape of a dashboard item field: title, system flag, owning item, optional flat data key,
 * linked data set field ids and optional order.
 */
using ZaldeTec.Core.Interfaces.Models;
using System.Collections.Generic;

namespace ZaldeTec.Repositories.RepositoryModel.Interface;

public interface IFieldRepositoryModel : IRepositoryModel<int>, IEntity<int> {
    string Title { get; set; }
    bool IsSystem { get; set; }
    int DashboardItemId { get; set; }
    string? FlatDataKey { get; set; }
    List<int> DataSetFieldIds { get; set; }
    int? Order { get; set; }
}
