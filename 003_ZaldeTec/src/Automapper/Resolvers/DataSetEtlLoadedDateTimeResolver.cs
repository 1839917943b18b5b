using AutoMapper;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs.DataSetDTOs;

namespace ZaldeTec.Automapper.Resolvers;

public sealed class DataSetEtlLoadedDateTimeResolver: IValueResolver<DataSet, AdminDataSetRelatedDto, DateTime?>
{
    public DateTime? Resolve(DataSet source, AdminDataSetRelatedDto destination, DateTime? destMember, ResolutionContext context)
    {
        DateTime? result = null;
            
        if (source.DataTransferJobInfos is { Count: > 0})
        {
            // Only jobs whose status is neither Scheduled nor Finished count, and the latest of those
            // by Id supplies DateEnd. This check keeps MaxBy from receiving an empty sequence.
            if (source.DataTransferJobInfos.Exists(p => 
                    p.Status != DataTransferJobStatus.Scheduled &&
                    p.Status != DataTransferJobStatus.Finished))
            {
                result = source.DataTransferJobInfos
                    .Where(p => p.Status != DataTransferJobStatus.Scheduled && 
                                p.Status != DataTransferJobStatus.Finished)
                    .MaxBy(p => p.Id)!.DateEnd;
            }
        }
            
        return result;
    }
}
