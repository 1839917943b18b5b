/*
 * Declares a read-only container for one application's metadata: the application record, its
 * formulas, variables, model and shadow relationships, data-set fields, dashboard item fields,
 * data sets, section access tables, restrictions, data source, relationship type and directory.
 * The interface has no setters, so its contents can be filled only through InitializeAsync.
 */
using ZaldeTec.Core.DTOs.Application;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.DataSets;
using ZaldeTec.Core.DTOs.Formulas;
using ZaldeTec.Core.DTOs.ModelRelationships;
using ZaldeTec.Core.DTOs.Restrictions;
using ZaldeTec.Core.DTOs.SectionAccessTables;
using ZaldeTec.Core.DTOs.Variables;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs.DirectoriesDTOs;
using ZaldeTec.Repositories.RepositoryModel.Interface;

namespace ZaldeTec.Services.Interfaces;
public interface IApplicationDataContainer
{
	/// <summary>
	/// Nullable, so consumers must check it before use.
	/// </summary>
	ApplicationDTO? Application { get; }

	/// <summary>
	/// One overload takes the integer key and one takes the Guid. Both return a plain Task, so the
	/// loaded values can only be read through the properties.
	/// </summary>
	Task InitializeAsync(int applicationId, CancellationToken cToken);
	Task InitializeAsync(Guid applicationId, CancellationToken cToken);

	IEnumerable<FormulaDTO> Formulas { get; }
	IEnumerable<VariableDTO> Variables { get; }
	IEnumerable<ModelRelationshipDTO> ModelRelationships { get; }
	IEnumerable<ShadowModelRelationshipDTO> ShadowModelRelationships { get; }
	IEnumerable<DataSetFieldDTO> DataSetFields { get; }
	IEnumerable<IFieldRepositoryModel> DashboardItemFields { get; }
	IEnumerable<ApplicationDataSetDTO> DataSets { get; }
	IEnumerable<SectionAccessTableDTO> SectionAccessTables { get; }
	IEnumerable<RestrictionDTO> Restrictions { get; }
	DataSource DataSource { get; }
	RelationshipTypeUsedInModel UsedRelationshipType { get; }
	DirectoryCachedDTO Directory { get; }
}
