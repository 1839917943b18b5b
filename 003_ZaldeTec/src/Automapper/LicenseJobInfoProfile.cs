/*
 * Builds a license job progress DTO by summing the processed counters and formatting the start and
 * estimated finish times as text.
 */
using AutoMapper;
using ZaldeTec.DTOs.LicenseDTOs;
using ZaldeTec.SerializationTypes;
using System.Globalization;

namespace ZaldeTec.Automapper
{
    public sealed class LicenseJobInfoProfile : Profile
    {
        public LicenseJobInfoProfile()
        {
            // The backslash makes Z a literal suffix; the format itself does no time-zone
            // conversion.
            string stringSyntax = @"yyyy-MM-dd HH:mm:ss\Z";
            
            CreateMap<LicenseJobInfo, LicenseJobInfoDto>()
                .ForMember(x => x.Total, m => m.MapFrom(x => x.TotalLicensesCount))
                .ForMember(x => x.Processed, m => m.MapFrom(x => x.ProcessedBeforeBackgroundTaskCount + x.ProcessedLicenses.Count + x.FailedLicenses.Count))
                .ForMember(x => x.StartAt, m => m.MapFrom(x => x.JobStartTime.ToString(stringSyntax, CultureInfo.InvariantCulture)))
                .ForMember(x => x.PossibleFinishAt, m => m.MapFrom(x => x.CurrentEstimatedCompletionTime.ToString(stringSyntax, CultureInfo.InvariantCulture)));
        }
    }
}
