/*
 * Turns a stored background process entity into its parameters DTO on the AutoMapper side that
 * builds DTOs. The entity's Type picks which parameters block is read and which concrete DTO is
 * built. BackgroundProcessParametersResolver does the reverse conversion with the same Id and Name
 * pairs.
 */
using System.Linq;
using AutoMapper;
using ZaldeTec.DTOs.BackgroundProcessDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportData;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Models.Enums.BackgroundProcess;

namespace ZaldeTec.Automapper
{
    public class BackgroundProcessParametersDtoResolver :
        IValueResolver<BackgroundProcess, BackgroundProcessDto<IBackgroundProcessParametersDto>,
            IBackgroundProcessParametersDto>
    {
        /// <summary>
        /// Ignores the dto and destMember arguments; the result depends only on the source entity's
        /// Type and Parameters.
        /// </summary>
        public IBackgroundProcessParametersDto Resolve(BackgroundProcess backgroundProcess,
            BackgroundProcessDto<IBackgroundProcessParametersDto> dto,
            IBackgroundProcessParametersDto destMember,
            ResolutionContext context)
        {
            // Each branch reads only the Parameters member that matches its type, so that member
            // must be filled for that type. Any other Type value throws NotImplementedException.
            // For ExportApplicationData the Select projection is passed to the DTO constructor and
            // is not materialized here.
            return backgroundProcess.Type switch
            {
                BackgroundProcessType.ExportApplicationPdf => new ExportPdfApplicationBackgroundProcessParametersDto(
                    backgroundProcess.Parameters.Application.Id,
                    backgroundProcess.Parameters.Application.Name),
                BackgroundProcessType.ExportDashboardPdf => new ExportPdfDashboardBackgroundProcessParametersDto(
                    backgroundProcess.Parameters.Dashboard.Id,
                    backgroundProcess.Parameters.Dashboard.Name),
                BackgroundProcessType.ExportGraphPdf => new ExportPdfDashboardItemBackgroundProcessParametersDto(
                    backgroundProcess.Parameters.DashboardItem.Id,
                    backgroundProcess.Parameters.DashboardItem.Name),
                BackgroundProcessType.ExportApplicationData => new ExportDataApplicationsBackgroundProcessParametersDto(
                    backgroundProcess.Parameters.Applications.ApplicationParameters.Select(x =>
                        new ExportDataApplicationBackgroundProcessParametersDto(x.Id, x.Name))),
                _ => throw new System.NotImplementedException()
            };
        }
    }
}
