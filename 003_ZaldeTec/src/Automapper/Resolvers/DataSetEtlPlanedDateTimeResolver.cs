using AutoMapper;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs.DataSetDTOs;
using ZaldeTec.Database.Entities.ETL;

namespace ZaldeTec.Automapper.Resolvers;

public sealed class DataSetEtlPlanedDateTimeResolver: IValueResolver<DataSet, AdminDataSetRelatedDto, DateTime?>
{
    public DateTime? Resolve(DataSet source, AdminDataSetRelatedDto destination, DateTime? destMember, ResolutionContext context)
    {
        DateTime? result = null;
            
        if (source.DataTransferJobInfos is { Count: > 0})
        {
            // Only the latest job by Id is checked. Its DateStart is returned only while its
            // status is Scheduled.
            DataTransferJobInfo job = source.DataTransferJobInfos.MaxBy(p => p.Id)!;
            result = job.Status != DataTransferJobStatus.Scheduled ? null : job.DateStart;
        }

        return result;
    }
}
