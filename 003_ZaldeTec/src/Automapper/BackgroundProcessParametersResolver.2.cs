/*
 * Builds the stored parameters entity from an incoming background process DTO, the reverse of
 * BackgroundProcessParametersDtoResolver. Resolve picks a helper from the Type already on the
 * destination entity. Each helper casts the interface-typed DTO parameters to the concrete class
 * expected for that type. It then copies that class's Id and Name values into the one matching
 * member of BackgroundProcessParameters.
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
    public class BackgroundProcessParametersResolver :
        IValueResolver<BackgroundProcessDto<IBackgroundProcessParametersDto>, BackgroundProcess,
            BackgroundProcessParameters>
    {
        public BackgroundProcessParameters Resolve(BackgroundProcessDto<IBackgroundProcessParametersDto> dto,
            BackgroundProcess backgroundProcess,
            BackgroundProcessParameters destMember,
            ResolutionContext context)
        {
            // The switch reads Type from the destination entity, not from the DTO, so that field
            // must hold the right value when this resolver runs. A type not listed here throws
            // NotImplementedException.
            return backgroundProcess.Type switch
            {
                BackgroundProcessType.ExportApplicationPdf => ExportApplicationPdfParameters(dto.Parameters),
                BackgroundProcessType.ExportDashboardPdf => ExportDashboardPdfParameters(dto.Parameters),
                BackgroundProcessType.ExportGraphPdf => ExportGraphPdfParameters(dto.Parameters),
                BackgroundProcessType.ExportApplicationData => ExportApplicationDataParameters(dto.Parameters),
                _ => throw new System.NotImplementedException()
            };
        }

        BackgroundProcessParameters ExportApplicationPdfParameters(IBackgroundProcessParametersDto parametersDto)
        {
            // The as cast yields null when the DTO parameters are of another class, and the next
            // property access then throws a NullReferenceException rather than an invalid cast
            // error.
            var parameters = parametersDto as ExportPdfApplicationBackgroundProcessParametersDto;
            // Only Application is set here; Dashboard, DashboardItem and Applications keep
            // whatever a new object holds by default.
            return new BackgroundProcessParameters
            {
                Application = new ApplicationParameter
                {
                    Id = parameters.ApplicationId,
                    Name = parameters.ApplicationName
                }
            };
        }

        BackgroundProcessParameters ExportDashboardPdfParameters(IBackgroundProcessParametersDto parametersDto)
        {
            var parameters = parametersDto as ExportPdfDashboardBackgroundProcessParametersDto;
            return new BackgroundProcessParameters
            {
                Dashboard = new DashboardParameter
                {
                    Id = parameters.DashboardId,
                    Name = parameters.DashboardName
                }
            };
        }

        /// <summary>
        /// ExportGraphPdf stores a dashboard item, which matches the DashboardItem branch of the
        /// DTO resolver.
        /// </summary>
        BackgroundProcessParameters ExportGraphPdfParameters(IBackgroundProcessParametersDto parametersDto)
        {
            var parameters = parametersDto as ExportPdfDashboardItemBackgroundProcessParametersDto;
            return new BackgroundProcessParameters
            {
                DashboardItem = new DashboardItemParameter
                {
                    Id = parameters.DashboardItemId,
                    Name = parameters.DashboardItemName
                }
            };
        }

        BackgroundProcessParameters ExportApplicationDataParameters(IBackgroundProcessParametersDto parametersDto)
        {
            var parameters = parametersDto as ExportDataApplicationsBackgroundProcessParametersDto;
            return new BackgroundProcessParameters
            {
                Applications = new ApplicationsParameter
                {
                    ApplicationParameters = parameters.Applications.Select(x => new ApplicationParameter
                    {
                        Id = x.ApplicationId,
                        Name = x.ApplicationName
                    })
                        .ToList()
                }
            };
        }
    }
}
