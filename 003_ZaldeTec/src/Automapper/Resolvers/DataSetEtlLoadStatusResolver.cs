/*
 * Gives a data set's ETL load status as the integer value of the status of its latest transfer
 * job.
 */
using AutoMapper;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs.DataSetDTOs;
using ZaldeTec.Database.Entities.ETL;

namespace ZaldeTec.Automapper.Resolvers;

public sealed class DataSetEtlLoadStatusResolver: IValueResolver<DataSet, AdminDataSetRelatedDto, int?>
{
    public int? Resolve(DataSet source, AdminDataSetRelatedDto destination, int? destMember, ResolutionContext context)
    {
        // The latest job is the one with the highest Id. A null or empty job list gives null
        // instead.
        return source.DataTransferJobInfos is { Count: > 0 } ? 
            (int)source.DataTransferJobInfos.MaxBy(p => p.Id)!.Status : null;
    }
}
