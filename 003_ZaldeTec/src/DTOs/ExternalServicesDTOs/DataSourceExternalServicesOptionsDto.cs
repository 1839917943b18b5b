/*
 * Pairs a DataSource entity with a ProcessType, which defaults to Background when omitted.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.DTOs.ExternalServicesDTOs
{
    public record DataSourceExternalServicesOptionsDto(DataSource DataSource, ProcessType ProcessType = ProcessType.Background) : IExternalServicesOptionsDto;
}
