/*
 * Rebuilds the stored BackgroundProcessParameters from the parameters carried by a
 * BackgroundProcessDto, the inverse of BackgroundProcessParametersDtoResolver. The destination
 * entity's Type selects which concrete DTO class dto.Parameters is cast to. It also selects the
 * single member of the new parameters object that gets filled, while the other members keep their
 * defaults. The result is always a fresh object, so parameters already on the entity are replaced,
 * not merged.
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
    /// <summary>
    /// Maps the web form back to the stored parameters. Generic over the DTO's parameters type,
    /// since BackgroundProcessDto is invariant and each closed DTO type needs its own resolver.
    /// </summary>
    public class BackgroundProcessParametersResolver<TParams> : IValueResolver<BackgroundProcessDto<TParams>, BackgroundProcess, BackgroundProcessParameters>
        where TParams : IBackgroundProcessParametersDto
    {
        /// <summary>
        /// destMember and context are not used; the result depends only on dto.Parameters and
        /// backgroundProcess.Type.
        /// </summary>
        public BackgroundProcessParameters Resolve(BackgroundProcessDto<TParams> dto, BackgroundProcess backgroundProcess, BackgroundProcessParameters destMember, ResolutionContext context)
        {
            // The switch reads Type from the destination entity, not from the DTO, so the entity
            // must already carry the right type when this resolver runs.
            switch (backgroundProcess.Type)
            {
                case BackgroundProcessType.ExportApplicationPdf:
                    // The as cast yields null when dto.Parameters is a different DTO class. A
                    // mismatch between Type and the DTO then shows up as a NullReferenceException
                    // on the next property access, not as an InvalidCastException.
                    var backgroundProcessParametersDtoForExportPdfApplication = dto.Parameters as ExportPdfApplicationBackgroundProcessParametersDto;
                    // Target-typed new creates a BackgroundProcessParameters with only Application
                    // set, holding the id and name from the DTO.
                    return new()
                    {
                        Application = new()
                        {
                            Id = backgroundProcessParametersDtoForExportPdfApplication.ApplicationId,
                            Name = backgroundProcessParametersDtoForExportPdfApplication.ApplicationName
                        }
                    };

                case BackgroundProcessType.ExportDashboardPdf:
                    var backgroundProcessParametersDtoForExportPdfDasboard = dto.Parameters as ExportPdfDashboardBackgroundProcessParametersDto;
                    return new()
                    {
                        Dashboard = new()
                        {
                            Id = backgroundProcessParametersDtoForExportPdfDasboard.DashboardId,
                            Name = backgroundProcessParametersDtoForExportPdfDasboard.DashboardName
                        }
                    };

                // ExportGraphPdf stores a dashboard item, mirroring the DTO-side mapping.
                case BackgroundProcessType.ExportGraphPdf:
                    var backgroundProcessParametersDtoForExportPdfDashboardItem = dto.Parameters as ExportPdfDashboardItemBackgroundProcessParametersDto;
                    return new()
                    {
                        DashboardItem = new()
                        {
                            Id = backgroundProcessParametersDtoForExportPdfDashboardItem.DashboardItemId,
                            Name = backgroundProcessParametersDtoForExportPdfDashboardItem.DashboardItemName
                        }
                    };

                // A DTO listing two applications produces two ApplicationParameter entries in the
                // same order. ToList builds them into a new list, so the stored list does not
                // depend on the DTO's sequence afterwards.
                case BackgroundProcessType.ExportApplicationData:
                    var backgroundProcessParametersDtoForExportDataApplications = dto.Parameters as ExportDataApplicationsBackgroundProcessParametersDto;
                    return new()
                    {
                        Applications = new()
                        {
                            ApplicationParameters = backgroundProcessParametersDtoForExportDataApplications.Applications
                                .Select(x =>
                                    new ApplicationParameter()
                                    {
                                        Id = x.ApplicationId,
                                        Name = x.ApplicationName
                                    }
                                )
                                .ToList()
                        }
                    };

                // Types without a case throw NotImplementedException, matching the DTO-side
                // resolver.
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
