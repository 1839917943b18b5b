/*
 * Converts data-set entities into the DTOs and view models used for replacing and listing data
 * sets. Replacement takes two steps. First a DataSet entity becomes a DataSetForReplace DTO, with
 * each field mapped through MapToDataSetField. That DTO then becomes a ReplaceDataSetResponse,
 * with each field mapped through MapToDataSetFieldViewModel. The list view uses an expression tree
 * instead, so the whole projection can be handed to a query and built from related entities,
 * including the summary of data transfer jobs.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.DataSetDTOs;
using ZaldeTec.DTOs.ModelDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Infrastructure.Mappers;

public static class DataSetMapper
{
    /// <summary>
    /// Throws ArgumentNullException when the entity or its Fields collection is null.
    /// IsSelectPossible is true only when the entity's Id appears in possibleDataSetIds, so Id 7
    /// with ids {3, 7} gives true.
    /// </summary>
    public static DataSetForReplace MapToDataSetForReplace(this DataSet source, ICollection<int> possibleDataSetIds)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(source.Fields);

        return new DataSetForReplace(
            source.Id,
            source.Name,
            source.IsDirect,
            source.DataSourceId,
            source.Fields.Select(MapToDataSetField).ToArray(),
            possibleDataSetIds.Contains(source.Id));
    }

    /// <summary>
    /// Copies the field's Id, column name, alias, data type and field type one to one, and throws
    /// on a null field.
    /// </summary>
    public static DataSetFieldDto MapToDataSetField(this DataSetField source)
    {
        ArgumentNullException.ThrowIfNull(source);

        return new DataSetFieldDto(source.Id, source.DataType, source.ColumnName, source.ColumnAlias,
            source.FieldType);
    }

    /// <summary>
    /// Second stage after MapToDataSetForReplace: turns the DTO into the response while keeping the
    /// field order and the IsSelectPossible flag.
    /// </summary>
    public static ReplaceDataSetResponse MapToReplaceDataSetResponse(this DataSetForReplace source)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(source.Fields);

        return new ReplaceDataSetResponse
        {
            Id = source.Id, Name = source.Name, IsDirect = source.IsDirect, DataSourceId = source.DataSourceId,
            Fields = new List<DataSetFieldViewModel>(source.Fields.Select(MapToDataSetFieldViewModel)).ToArray(),
            IsSelectPossible = source.IsSelectPossible
        };
    }

    /// <summary>
    /// Per-field step of MapToReplaceDataSetResponse; a null DTO throws.
    /// </summary>
    public static DataSetFieldViewModel MapToDataSetFieldViewModel(this DataSetFieldDto source)
    {
        ArgumentNullException.ThrowIfNull(source);

        return new DataSetFieldViewModel
        {
            Id = source.Id, ColumnName = source.ColumnName, ColumnAlias = source.ColumnAlias,
            DataType = source.DataType, FieldType = source.FieldType
        };
    }

    /// <summary>
    /// Because this is returned as an expression tree, null checks are written as ternaries, since
    /// ?. is not allowed in expression trees. The newest job is the one with the highest Id.
    /// EtlLoadStatus is the newest job's status. EtlLoadedDateTime is the DateEnd of the newest job
    /// that is neither Scheduled nor InProgress. EtlPlanedDateTime is the newest job's DateStart,
    /// only when that job is Scheduled. EtlLoadStatusPrev skips the newest job and takes the next
    /// non-Scheduled status. Take jobs 1 Finished, 2 Failed, 3 Scheduled: the loaded time is job
    /// 2's DateEnd, the planned time is job 3's DateStart, the previous status is Failed, and the
    /// comment is job 2's because some job is Scheduled.
    /// </summary>
    public static Expression<Func<DataSet, DataSetViewModel>> ExpressionMapToDataSetViewModel() =>
        source => new DataSetViewModel
        {
            Id = source.Id,
            Name = source.Name,
            Description = source.Description ?? string.Empty,
            DateModified = source.DateModified,
            CreateDate = source.CreateDate,
            DataSourceName = source.DataSource != null ? source.DataSource.Name : string.Empty,
            DataSourceId = source.DataSourceId,
            DataSourceType = source.DataSource != null
                ? NamingHelper.GetEnumDescriptionOrName((Enum)source.DataSource.DataSourceType)
                : string.Empty,
            DataSourceTypeId = source.DataSource != null ? source.DataSource.DataSourceType : default(DataSourceType),

            EtlLoadStatus = source.DataTransferJobInfos.Count > 0
                ? (int?)source.DataTransferJobInfos.OrderByDescending(x => x.Id).First().Status
                : null,
            EtlLoadedDateTime =
                source.DataTransferJobInfos.Count > 0 &&
                source.DataTransferJobInfos.Any(dt => dt.Status != DataTransferJobStatus.Scheduled && dt.Status != DataTransferJobStatus.InProgress)
                    ? source.DataTransferJobInfos.Where(dt => dt.Status != DataTransferJobStatus.Scheduled && dt.Status != DataTransferJobStatus.InProgress)
                        .OrderByDescending(x => x.Id).First().DateEnd
                    : null,
            EtlPlanedDateTime = source.DataTransferJobInfos.Count > 0 &&
                                source.DataTransferJobInfos.OrderByDescending(x => x.Id).First().Status ==
                                DataTransferJobStatus.Scheduled
                ? source.DataTransferJobInfos.OrderByDescending(x => x.Id).First().DateStart
                : null,
            EtlLoadStatusPrev = source.DataTransferJobInfos.Count > 1
                ? (int?)source.DataTransferJobInfos.OrderByDescending(x => x.Id).Skip(1)
                    .First(s => s.Status != DataTransferJobStatus.Scheduled).Status
                : null,
            EtlLoadComment = source.DataTransferJobInfos.Count > 1 && source.DataTransferJobInfos
                                 .OrderByDescending(x => x.Id).FirstOrDefault(x =>
                                     x.Status == DataTransferJobStatus.InProgress || x.Status == DataTransferJobStatus.Scheduled) !=
                             null
                ? source.DataTransferJobInfos
                    .OrderByDescending(x => x.Id).Skip(1).First().Comment
                : source.DataTransferJobInfos.Count > 0 && source.DataTransferJobInfos
                    .OrderByDescending(x => x.Id).FirstOrDefault(x =>
                        x.Status == DataTransferJobStatus.Failed || x.Status == DataTransferJobStatus.Finished) != null
                    ? source.DataTransferJobInfos
                        .OrderByDescending(x => x.Id).First().Comment
                    : null,

            OwnerId = source.OwnerId,
            OwnerName = source.Owner != null ? source.Owner.UserName : string.Empty,
            IsDirect = source.IsDirect,
            Type = source.Type
        };
}
