/*
 * Per-user session state that keeps a History of nested DataConfigItem lists as the user's filter
 * history.
 */
using System.Collections.Generic;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.SerializationTypes;

public class UserSession
{
    public History<List<List<DataConfigItem>>> UserFilterHistory { get; set; }
}
