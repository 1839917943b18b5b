/*
 * Common shape of a dashboard item field. It ties the field to one dashboard item and to any
 * number of data set fields. Order is nullable, so a field may have no position.
 */
using System.Collections.Generic;
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel.Interface;

public interface IFieldRepositoryModel : IRepositoryModel<int>
{
    string Title { get; set; }

    bool IsSystem { get; set; }
        
    int DashboardItemId { get; set; }
        
    string FlatDataKey { get; set; }

    List<int> DataSetFieldIds { get; set; }

    int? Order { get; set; }
}
