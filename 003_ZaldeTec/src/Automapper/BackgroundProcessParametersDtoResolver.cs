/*
 * Builds the parameters DTO for a background process when AutoMapper maps the entity to
 * BackgroundProcessDto. The process Type picks the concrete DTO class, and the id and name of the
 * target are copied from the matching member of Parameters. BackgroundProcessParametersResolver
 * does the reverse mapping for the same four types.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Database.Models.Enums.BackgroundProcess;
using ZaldeTec.DTOs.BackgroundProcessDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportData;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;
using System;
using System.Linq;

namespace ZaldeTec.Automapper
{
    public class BackgroundProcessParametersDtoResolver : IValueResolver<BackgroundProcess, BackgroundProcessDto<IBackgroundProcessParametersDto>, IBackgroundProcessParametersDto>
    {
        public IBackgroundProcessParametersDto Resolve(BackgroundProcess backgroundProcess, BackgroundProcessDto<IBackgroundProcessParametersDto> dto, IBackgroundProcessParametersDto destMember, ResolutionContext context)
        {
            // Each case reads only the Parameters member that matches the type. For example, an
            // ExportDashboardPdf process uses Parameters.Dashboard and ignores Application.
            switch (backgroundProcess.Type)
            {
                case BackgroundProcessType.ExportApplicationPdf:
                    return new ExportPdfApplicationBackgroundProcessParametersDto(backgroundProcess.Parameters.Application.Id, backgroundProcess.Parameters.Application.Name);
                case BackgroundProcessType.ExportDashboardPdf:
                    return new ExportPdfDashboardBackgroundProcessParametersDto(backgroundProcess.Parameters.Dashboard.Id, backgroundProcess.Parameters.Dashboard.Name);
                // ExportGraphPdf maps to the dashboard-item DTO and reads
                // Parameters.DashboardItem.
                case BackgroundProcessType.ExportGraphPdf:
                    return new ExportPdfDashboardItemBackgroundProcessParametersDto(backgroundProcess.Parameters.DashboardItem.Id, backgroundProcess.Parameters.DashboardItem.Name);
                case BackgroundProcessType.ExportApplicationData:
                    // Unlike the reverse resolver, this Select is not followed by ToList, so the
                    // constructor receives the lazy projection.
                    return new ExportDataApplicationsBackgroundProcessParametersDto(
                        backgroundProcess.Parameters.Applications.ApplicationParameters.Select(x => new ExportDataApplicationBackgroundProcessParametersDto(x.Id, x.Name))
                    );
                // Any type without a case makes the mapping throw NotImplementedException.
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
