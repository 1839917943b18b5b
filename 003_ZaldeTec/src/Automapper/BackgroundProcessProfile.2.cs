/*
 * Registers AutoMapper maps that move background-process data between the stored entity, a typed
 * transfer object and an API response, for three PDF export kinds and one data export kind.
 * Reading goes from a tuple of the entity plus a separately supplied status and error message, to
 * BackgroundProcessDto<T> with T chosen per export kind, then to BackgroundProcessResponse.
 * Writing goes the other way: the typed DTO maps back onto BackgroundProcess, and its parameter
 * object is placed into one member of BackgroundProcessParameters. Every map is registered in the
 * constructor, so it exists once the profile is added to a mapper configuration.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Database.Models.BackgroundProcesses;
using ZaldeTec.Database.Models.Enums.BackgroundProcess;
using ZaldeTec.DTOs.BackgroundProcessDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportData;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;
using ZaldeTec.SerializationTypes.Enums.BackgroundProcess;
using ZaldeTec.ViewModels.BackgroundProcesses;

namespace ZaldeTec.Automapper;

public partial class BackgroundProcessProfile : Profile
{
    #region Constructors

    /// <summary>
    /// All maps are registered here when the profile is constructed; AutoMapper only looks them up
    /// when it maps, so the order of CreateMap calls below does not change the result.
    /// </summary>
    public BackgroundProcessProfile()
    {
        // Maps an artefact onto another artefact while ignoring Id. When mapping into an existing
        // instance, the destination keeps its own key: copying an artefact with Id 7 over one with
        // Id 12 updates the other fields and leaves Id at 12.
        CreateMap<BackgroundProcessArtefact, BackgroundProcessArtefact>()
            .ForMember(x => x.Id, x => x.Ignore());
        // Same copy rule as for artefacts: every mapped subscription field is copied across except
        // Id, so the destination row's identity is preserved.
        CreateMap<BackgroundProcessSubscription, BackgroundProcessSubscription>()
            .ForMember(x => x.Id, x => x.Ignore());

        // The four maps starting here turn each export kind's parameter DTO into a parameter type
        // with default convention mapping, so members are matched by name and nothing is renamed
        // or ignored.
        CreateMap<ExportPdfApplicationBackgroundProcessParametersDto, ApplicationParameter>();
        CreateMap<ExportPdfDashboardBackgroundProcessParametersDto, DashboardParameter>();
        CreateMap<ExportPdfDashboardItemBackgroundProcessParametersDto, DashboardItemParameter>();
        CreateMap<ExportDataApplicationsBackgroundProcessParametersDto, ApplicationsParameter>();

        // Source is a tuple rather than the bare entity because Status and ErrorMessage are not
        // read from BackgroundProcess; the caller passes them in Parameter. For example, a process
        // with Identifier P and a tuple status with error "timeout" yields a DTO with Process = P,
        // ErrorMessage = "timeout" and ProcessType fixed to Application.
        CreateMap<(BackgroundProcess BackgroundProcess, (BackgroundProcessStatus Status, string ErrorMessage) Parameter), BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>>()
            .ForMember(x => x.Process, x => x.MapFrom(y => y.BackgroundProcess.Identifier))
            .ForMember(x => x.Culture, x => x.MapFrom(y => y.BackgroundProcess.Culture))
            .ForMember(x => x.RequestUrl, x => x.MapFrom(y => y.BackgroundProcess.RequestUrl))
            .ForMember(x => x.DateCreated, x => x.MapFrom(y => y.BackgroundProcess.DateCreated))
            .ForMember(x => x.DateRequestCompleted, x => x.MapFrom(y => y.BackgroundProcess.DateRequestCompleted))
            .ForMember(x => x.Parameters, x => x.MapFrom(y => new ExportPdfApplicationBackgroundProcessParametersDto
            {
                PrinterName = y.BackgroundProcess.GetParameters<ExportPdfApplicationExportParametersDto>().PrinterName,
                MarginTop = y.BackgroundProcess.GetParameters<ExportPdfApplicationExportParametersDto>().MarginTop,
                MarginBottom = y.BackgroundProcess.GetParameters<ExportPdfApplicationExportParametersDto>().MarginBottom,
                MarginLeft = y.BackgroundProcess.GetParameters<ExportPdfApplicationExportParametersDto>().MarginLeft,
                MarginRight = y.BackgroundProcess.GetParameters<ExportPdfApplicationExportParametersDto>().MarginRight,
                SensitiveData = y.BackgroundProcess.GetParameters<ExportPdfApplicationExportParametersDto>().SensitiveData,
                Landscape = y.BackgroundProcess.GetParameters<ExportPdfApplicationExportParametersDto>().Landscape,
                PaperFormat = y.BackgroundProcess.GetParameters<ExportPdfApplicationExportParametersDto>().PaperFormat,
                DataSource = y.BackgroundProcess.GetParameters<ExportPdfApplicationExportParametersDto>().DataSource,
                SkipWaterMark = y.BackgroundProcess.GetParameters<ExportPdfApplicationExportParametersDto>().SkipWaterMark,
                HtmlTagAttributes = y.BackgroundProcess.GetParameters<ExportPdfApplicationExportParametersDto>().HtmlTagAttributes,
                RedirectionUrl = y.BackgroundProcess.GetParameters<ExportPdfApplicationExportParametersDto>().RedirectionUrl,
                ReportPortalDetails = y.BackgroundProcess.GetParameters<ExportPdfApplicationExportParametersDto>().ReportPortalDetails,
                LaunchId = y.BackgroundProcess.GetParameters<ExportPdfApplicationExportParametersDto>().LaunchId,
                LaunchFilter = y.BackgroundProcess.GetParameters<ExportPdfApplicationExportParametersDto>().LaunchFilter,
                LaunchGroups = y.BackgroundProcess.GetParameters<ExportPdfApplicationExportParametersDto>().LaunchGroups,
                Parameters = y.BackgroundProcess.GetParameters<ExportPdfApplicationExportParametersDto>().Parameters,
                SessionParameters = y.BackgroundProcess.GetParameters<ExportPdfApplicationExportParametersDto>().SessionParameters,
                UserLauncher = y.BackgroundProcess.GetParameters<ExportPdfApplicationExportParametersDto>().UserLauncher,
                UserExecutioner = y.BackgroundProcess.GetParameters<ExportPdfApplicationExportParametersDto>().UserExecutioner,
                CultureLauncher = y.BackgroundProcess.GetParameters<ExportPdfApplicationExportParametersDto>().CultureLauncher,
            }))
            .ForMember(x => x.Status, x => x.MapFrom(y => y.Parameter.Status))
            .ForMember(x => x.ErrorMessage, x => x.MapFrom(y => y.Parameter.ErrorMessage))
            .ForMember(x => x.ProcessType, x => x.MapFrom(y => BackgroundProcessType.Application));

        // Same shape as the application map, but the parameters are read as
        // ExportPdfDashboardExportParametersDto and ProcessType is fixed to Dashboard.
        CreateMap<(BackgroundProcess BackgroundProcess, (BackgroundProcessStatus Status, string ErrorMessage) Parameter), BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>>()
            .ForMember(x => x.Process, x => x.MapFrom(y => y.BackgroundProcess.Identifier))
            .ForMember(x => x.Culture, x => x.MapFrom(y => y.BackgroundProcess.Culture))
            .ForMember(x => x.RequestUrl, x => x.MapFrom(y => y.BackgroundProcess.RequestUrl))
            .ForMember(x => x.DateCreated, x => x.MapFrom(y => y.BackgroundProcess.DateCreated))
            .ForMember(x => x.DateRequestCompleted, x => x.MapFrom(y => y.BackgroundProcess.DateRequestCompleted))
            .ForMember(x => x.Parameters, x => x.MapFrom(y => new ExportPdfDashboardBackgroundProcessParametersDto
            {
                PrinterName = y.BackgroundProcess.GetParameters<ExportPdfDashboardExportParametersDto>().PrinterName,
                MarginTop = y.BackgroundProcess.GetParameters<ExportPdfDashboardExportParametersDto>().MarginTop,
                MarginBottom = y.BackgroundProcess.GetParameters<ExportPdfDashboardExportParametersDto>().MarginBottom,
                MarginLeft = y.BackgroundProcess.GetParameters<ExportPdfDashboardExportParametersDto>().MarginLeft,
                MarginRight = y.BackgroundProcess.GetParameters<ExportPdfDashboardExportParametersDto>().MarginRight,
                SensitiveData = y.BackgroundProcess.GetParameters<ExportPdfDashboardExportParametersDto>().SensitiveData,
                Landscape = y.BackgroundProcess.GetParameters<ExportPdfDashboardExportParametersDto>().Landscape,
                PaperFormat = y.BackgroundProcess.GetParameters<ExportPdfDashboardExportParametersDto>().PaperFormat,
                DataSource = y.BackgroundProcess.GetParameters<ExportPdfDashboardExportParametersDto>().DataSource,
                SkipWaterMark = y.BackgroundProcess.GetParameters<ExportPdfDashboardExportParametersDto>().SkipWaterMark,
                HtmlTagAttributes = y.BackgroundProcess.GetParameters<ExportPdfDashboardExportParametersDto>().HtmlTagAttributes,
                RedirectionUrl = y.BackgroundProcess.GetParameters<ExportPdfDashboardExportParametersDto>().RedirectionUrl,
                ApplicationId = y.BackgroundProcess.GetParameters<ExportPdfDashboardExportParametersDto>().ApplicationId,
                SessionParameters = y.BackgroundProcess.GetParameters<ExportPdfDashboardExportParametersDto>().SessionParameters,
                UserLauncher = y.BackgroundProcess.GetParameters<ExportPdfDashboardExportParametersDto>().UserLauncher,
                UserExecutioner = y.BackgroundProcess.GetParameters<ExportPdfDashboardExportParametersDto>().UserExecutioner,
                CultureLauncher = y.BackgroundProcess.GetParameters<ExportPdfDashboardExportParametersDto>().CultureLauncher,
            }))
            .ForMember(x => x.Status, x => x.MapFrom(y => y.Parameter.Status))
            .ForMember(x => x.ErrorMessage, x => x.MapFrom(y => y.Parameter.ErrorMessage))
            .ForMember(x => x.ProcessType, x => x.MapFrom(y => BackgroundProcessType.Dashboard));

        // Dashboard-item variant of the tuple map; ProcessType is fixed to DashboardItem and the
        // parameters are read as ExportPdfDashboardItemExportParametersDto.
        CreateMap<(BackgroundProcess BackgroundProcess, (BackgroundProcessStatus Status, string ErrorMessage) Parameter), BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>>()
            .ForMember(x => x.Process, x => x.MapFrom(y => y.BackgroundProcess.Identifier))
            .ForMember(x => x.Culture, x => x.MapFrom(y => y.BackgroundProcess.Culture))
            .ForMember(x => x.RequestUrl, x => x.MapFrom(y => y.BackgroundProcess.RequestUrl))
            .ForMember(x => x.DateCreated, x => x.MapFrom(y => y.BackgroundProcess.DateCreated))
            .ForMember(x => x.DateRequestCompleted, x => x.MapFrom(y => y.BackgroundProcess.DateRequestCompleted))
            .ForMember(x => x.Parameters, x => x.MapFrom(y => new ExportPdfDashboardItemBackgroundProcessParametersDto
            {
                PrinterName = y.BackgroundProcess.GetParameters<ExportPdfDashboardItemExportParametersDto>().PrinterName,
                MarginTop = y.BackgroundProcess.GetParameters<ExportPdfDashboardItemExportParametersDto>().MarginTop,
                MarginBottom = y.BackgroundProcess.GetParameters<ExportPdfDashboardItemExportParametersDto>().MarginBottom,
                MarginLeft = y.BackgroundProcess.GetParameters<ExportPdfDashboardItemExportParametersDto>().MarginLeft,
                MarginRight = y.BackgroundProcess.GetParameters<ExportPdfDashboardItemExportParametersDto>().MarginRight,
                Landscape = y.BackgroundProcess.GetParameters<ExportPdfDashboardItemExportParametersDto>().Landscape,
                PaperFormat = y.BackgroundProcess.GetParameters<ExportPdfDashboardItemExportParametersDto>().PaperFormat,
                SensitiveData = y.BackgroundProcess.GetParameters<ExportPdfDashboardItemExportParametersDto>().SensitiveData,
                BaseUrlRedirection = y.BackgroundProcess.GetParameters<ExportPdfDashboardItemExportParametersDto>().BaseUrlRedirection,
                ApplicationId = y.BackgroundProcess.GetParameters<ExportPdfDashboardItemExportParametersDto>().ApplicationId,
                Duration = y.BackgroundProcess.GetParameters<ExportPdfDashboardItemExportParametersDto>().Duration,
                CycleId = y.BackgroundProcess.GetParameters<ExportPdfDashboardItemExportParametersDto>().CycleId,
                StepExecutionId = y.BackgroundProcess.GetParameters<ExportPdfDashboardItemExportParametersDto>().StepExecutionId,
                BdlExecutionId = y.BackgroundProcess.GetParameters<ExportPdfDashboardItemExportParametersDto>().BdlExecutionId,
                SmokeRandomRetry = y.BackgroundProcess.GetParameters<ExportPdfDashboardItemExportParametersDto>().SmokeRandomRetry,
                SessionParameters = y.BackgroundProcess.GetParameters<ExportPdfDashboardItemExportParametersDto>().SessionParameters,
                UserLauncher = y.BackgroundProcess.GetParameters<ExportPdfDashboardItemExportParametersDto>().UserLauncher,
                UserExecutioner = y.BackgroundProcess.GetParameters<ExportPdfDashboardItemExportParametersDto>().UserExecutioner,
                CultureLauncher = y.BackgroundProcess.GetParameters<ExportPdfDashboardItemExportParametersDto>().CultureLauncher,
            }))
            .ForMember(x => x.Status, x => x.MapFrom(y => y.Parameter.Status))
            .ForMember(x => x.ErrorMessage, x => x.MapFrom(y => y.Parameter.ErrorMessage))
            .ForMember(x => x.ProcessType, x => x.MapFrom(y => BackgroundProcessType.DashboardItem));

        // Data export variant: the parameters are read as
        // ExportDataApplicationsExportParametersDto and ProcessType is fixed to ApplicationExport.
        CreateMap<(BackgroundProcess BackgroundProcess, (BackgroundProcessStatus Status, string ErrorMessage) Parameter), BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>>()
            .ForMember(x => x.Process, x => x.MapFrom(y => y.BackgroundProcess.Identifier))
            .ForMember(x => x.Culture, x => x.MapFrom(y => y.BackgroundProcess.Culture))
            .ForMember(x => x.RequestUrl, x => x.MapFrom(y => y.BackgroundProcess.RequestUrl))
            .ForMember(x => x.DateCreated, x => x.MapFrom(y => y.BackgroundProcess.DateCreated))
            .ForMember(x => x.DateRequestCompleted, x => x.MapFrom(y => y.BackgroundProcess.DateRequestCompleted))
            .ForMember(x => x.Parameters, x => x.MapFrom(y => new ExportDataApplicationsBackgroundProcessParametersDto
            {
                Language = y.BackgroundProcess.GetParameters<ExportDataApplicationsExportParametersDto>().Language,
                ShowForeignKey = y.BackgroundProcess.GetParameters<ExportDataApplicationsExportParametersDto>().ShowForeignKey,
                Sheets = y.BackgroundProcess.GetParameters<ExportDataApplicationsExportParametersDto>().Sheets,
                SessionParameters = y.BackgroundProcess.GetParameters<ExportDataApplicationsExportParametersDto>().SessionParameters,
                UserLauncher = y.BackgroundProcess.GetParameters<ExportDataApplicationsExportParametersDto>().UserLauncher,
                UserExecutioner = y.BackgroundProcess.GetParameters<ExportDataApplicationsExportParametersDto>().UserExecutioner,
                CultureLauncher = y.BackgroundProcess.GetParameters<ExportDataApplicationsExportParametersDto>().CultureLauncher,
            }))
            .ForMember(x => x.Status, x => x.MapFrom(y => y.Parameter.Status))
            .ForMember(x => x.ErrorMessage, x => x.MapFrom(y => y.Parameter.ErrorMessage))
            .ForMember(x => x.ProcessType, x => x.MapFrom(y => BackgroundProcessType.ApplicationExport));

        // With only the interface as the generic argument, Parameters is ignored, so a new entity
        // keeps the default for that member and an existing one keeps its current value; the
        // export kinds' maps below fill it in.
        CreateMap<BackgroundProcessDto<IBackgroundProcessParametersDto>, BackgroundProcess>()
            .ForMember(x => x.Parameters, x => x.Ignore());
        // For each concrete DTO type Parameters is mapped across, so AutoMapper looks up a map
        // from that parameter DTO to the type of BackgroundProcess.Parameters, such as the
        // BackgroundProcessParameters maps at the end of the constructor. The remaining members
        // are matched by name.
        CreateMap<BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>, BackgroundProcess>()
            .ForMember(x => x.Parameters, x => x.MapFrom(y => y.Parameters));
        CreateMap<BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>, BackgroundProcess>()
            .ForMember(x => x.Parameters, x => x.MapFrom(y => y.Parameters));
        CreateMap<BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>, BackgroundProcess>()
            .ForMember(x => x.Parameters, x => x.MapFrom(y => y.Parameters));
        CreateMap<BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>, BackgroundProcess>()
            .ForMember(x => x.Parameters, x => x.MapFrom(y => y.Parameters));

        // Turns the typed DTO into the response; Id is taken from Process, the same value the
        // tuple map filled from the entity's Identifier, so a response carries the process
        // identifier rather than a database key.
        CreateMap<BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>, BackgroundProcessResponse>()
            .ForMember(x => x.Id, x => x.MapFrom(y => y.Process))
            .ForMember(x => x.Culture, x => x.MapFrom(y => y.Culture))
            .ForMember(x => x.RequestUrl, x => x.MapFrom(y => y.RequestUrl))
            .ForMember(x => x.DateCreated, x => x.MapFrom(y => y.DateCreated))
            .ForMember(x => x.DateRequestCompleted, x => x.MapFrom(y => y.DateRequestCompleted))
            .ForMember(x => x.ProcessType, x => x.MapFrom(y => y.ProcessType))
            .ForMember(x => x.Status, x => x.MapFrom(y => y.Status))
            .ForMember(x => x.ErrorMessage, x => x.MapFrom(y => y.ErrorMessage));

        // Dashboard DTO to response; the member list is identical to the application map and must
        // be kept in step with it when the response gains fields.
        CreateMap<BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>, BackgroundProcessResponse>()
            .ForMember(x => x.Id, x => x.MapFrom(y => y.Process))
            .ForMember(x => x.Culture, x => x.MapFrom(y => y.Culture))
            .ForMember(x => x.RequestUrl, x => x.MapFrom(y => y.RequestUrl))
            .ForMember(x => x.DateCreated, x => x.MapFrom(y => y.DateCreated))
            .ForMember(x => x.DateRequestCompleted, x => x.MapFrom(y => y.DateRequestCompleted))
            .ForMember(x => x.ProcessType, x => x.MapFrom(y => y.ProcessType))
            .ForMember(x => x.Status, x => x.MapFrom(y => y.Status))
            .ForMember(x => x.ErrorMessage, x => x.MapFrom(y => y.ErrorMessage));

        // Dashboard-item DTO to response, with the same member list as the other response maps.
        CreateMap<BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>, BackgroundProcessResponse>()
            .ForMember(x => x.Id, x => x.MapFrom(y => y.Process))
            .ForMember(x => x.Culture, x => x.MapFrom(y => y.Culture))
            .ForMember(x => x.RequestUrl, x => x.MapFrom(y => y.RequestUrl))
            .ForMember(x => x.DateCreated, x => x.MapFrom(y => y.DateCreated))
            .ForMember(x => x.DateRequestCompleted, x => x.MapFrom(y => y.DateRequestCompleted))
            .ForMember(x => x.ProcessType, x => x.MapFrom(y => y.ProcessType))
            .ForMember(x => x.Status, x => x.MapFrom(y => y.Status))
            .ForMember(x => x.ErrorMessage, x => x.MapFrom(y => y.ErrorMessage));

        // Data export DTO to response, with the same member list as the three PDF kinds.
        CreateMap<BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>, BackgroundProcessResponse>()
            .ForMember(x => x.Id, x => x.MapFrom(y => y.Process))
            .ForMember(x => x.Culture, x => x.MapFrom(y => y.Culture))
            .ForMember(x => x.RequestUrl, x => x.MapFrom(y => y.RequestUrl))
            .ForMember(x => x.DateCreated, x => x.MapFrom(y => y.DateCreated))
            .ForMember(x => x.DateRequestCompleted, x => x.MapFrom(y => y.DateRequestCompleted))
            .ForMember(x => x.ProcessType, x => x.MapFrom(y => y.ProcessType))
            .ForMember(x => x.Status, x => x.MapFrom(y => y.Status))
            .ForMember(x => x.ErrorMessage, x => x.MapFrom(y => y.ErrorMessage));

        // Each parameter DTO fills exactly one member of BackgroundProcessParameters: Application
        // here, Dashboard, DashboardItem or Applications below. The whole DTO is passed as the
        // source of that member, so AutoMapper maps it with the map registered for the member's
        // type.
        CreateMap<ExportPdfApplicationBackgroundProcessParametersDto, BackgroundProcessParameters>()
            .ForMember(x => x.Application, x => x.MapFrom(y => y));
        // A dashboard parameter object lands in the Dashboard member; the other members are left
        // to name matching against the dashboard DTO.
        CreateMap<ExportPdfDashboardBackgroundProcessParametersDto, BackgroundProcessParameters>()
            .ForMember(x => x.Dashboard, x => x.MapFrom(y => y));
        // A dashboard-item parameter object lands in DashboardItem, so which member is set tells
        // the kind of export that produced it.
        CreateMap<ExportPdfDashboardItemBackgroundProcessParametersDto, BackgroundProcessParameters>()
            .ForMember(x => x.DashboardItem, x => x.MapFrom(y => y));
        // The data export parameters go into Applications, the plural member, which is distinct
        // from the Application member used by the PDF application export.
        CreateMap<ExportDataApplicationsBackgroundProcessParametersDto, BackgroundProcessParameters>()
            .ForMember(x => x.Applications, x => x.MapFrom(y => y));
    }

    #endregion
}
