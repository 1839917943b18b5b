/*
 * Read-only view of one application's data model: formulas, variables, model relationships and
 * shadow ones, data set fields, dashboard item fields and data sets, together with the data source
 * id, its type and the relationship type in use. InitializeAsync takes an application id and a
 * cancellation token, and ApplicationId exposes an id; every collection is an IEnumerable, so
 * callers can enumerate but not add through this interface.
 */
using ZaldeTec.Core.DTOs.DashboardItemFields;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.DataSets;
using ZaldeTec.Core.DTOs.Formulas;
using ZaldeTec.Core.DTOs.ModelRelationships;
using ZaldeTec.Core.DTOs.Variables;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Core.Interfaces.Common;
public interface IApplicationDataContainer
{
    int ApplicationId { get; }

    Task InitializeAsync(int applicationId, CancellationToken cToken);

    IEnumerable<FormulaDTO> Formulas { get; }

    IEnumerable<VariableDTO> Variables { get; }

    IEnumerable<ModelRelationshipDTO> ModelRelationships { get; }

    IEnumerable<ShadowModelRelationshipDTO> ShadowModelRelationships { get; }

    IEnumerable<DataSetFieldDTO> DataSetFields { get; }

    IEnumerable<DashboardItemFieldDTO> DashboardItemFields { get; }

    IEnumerable<ApplicationDataSetDTO> DataSets { get; }

    int DataSourceId { get; }

    DataSourceType DataSourceType { get; }

    RelationshipTypeUsedInModel UsedRelationshipType { get; }
}
