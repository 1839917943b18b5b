/*
 * Converts GetDataSetByIdViewModel into ExternalDataSetDetailsResponse by copying scalar values
 * directly and turning nested items into external records. Per-field and access-modifier
 * conversion go to the two private helpers, and ToEnum switches internal codes to the external
 * enum types. Collections are built with LINQ Select, so they are deferred: the projections run
 * each time the response's sequences are enumerated, for example during serialization, and read
 * the source collections at that moment.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.Core.Extensions;

namespace ZaldeTec.ViewModels.DataSet.External.GetDataSet;

internal static class ExternalDataSetDetailsResponseMapper
{
  internal static ExternalDataSetDetailsResponse ToExternalDataSetDetailsResponse(this GetDataSetByIdViewModel source)
  {
    return new ExternalDataSetDetailsResponse
    {
      Id = source.Id,
      Name = source.Name,
      Description = source.Description,
      DateModified = source.DateModified,
      OwnerId = source.OwnerId,
      OwnerName = source.OwnerName,
      RelatedSets = source.RelatedSets?.Select(set => new ExternalRelatedDataSetResponse(set.Id, set.Name)),
      RelatedApplications = source.RelatedApplications?
                                  .Where(application => application is not null)
                                  .Select(application => new ExternalRelatedApplicationResponse(application!.Id,
                                                                                                application.Name,
                                                                                                application.Icon)),
      DataSourceId = source.DataSourceId,
      Params = source.Params,
      Fields = source.Fields?.Select(ToExternalDataSetFieldResponse),
      AccessModifiers = source.AccessModifiers.ToExternalDataSetResourceModifierResponse(),
      DwhSourceTypeId = source.DwhSourceTypeId?.ToEnum<ExternalDataSourceType>(),
      HasChildren = source.HasChildren,
      IsChild = source.IsChild,
      IsDirect = source.IsDirect,
      ParentDatasetId = source.ParentDatasetId,
      Errors = source.Errors,
      LastSuccessDataTransfer = source.LastSuccessDataTransfer
    };
  }

  private static ExternalDataSetFieldResponse ToExternalDataSetFieldResponse(DataSetFieldViewModel field)
  {
    return new ExternalDataSetFieldResponse
    {
      Id = field.Id,
      DataType = field.DataType.ToEnum<ExternalDataSetFieldDataType>(),
      ColumnName = field.ColumnName,
      ColumnAlias = field.ColumnAlias,
      FieldType = field.FieldType.ToEnum<ExternalDataSetFieldType>()
    };
  }

  /// <summary>
  /// A null modifier yields null rather than an empty response, so a missing access-modifier value
  /// stays missing in the output.
  /// </summary>
  private static ExternalDataSetResourceModifierResponse? ToExternalDataSetResourceModifierResponse(this ResourceModifierViewModel? modifier)
  {
    return modifier is not null ? 
      new ExternalDataSetResourceModifierResponse(modifier.Self, modifier.Children, modifier.Parent) : null;
  }
}
