/*
 * Sets up AutoMapper conversions for background-process entities, their typed DTOs and the
 * response view model. For each of four export kinds, an entity is paired with a (status, message)
 * tuple and becomes a BackgroundProcessDto of that kind, so status and message come from the
 * caller rather than the stored entity. The DTO can then become a BackgroundProcessResponse with a
 * title specific to its kind, or be turned back into an entity. On the way back to an entity, its
 * Parameters go through per-kind parameter maps that call resolver classes. Same-type maps copy
 * entities and lists of entities onto each other.
 */
namespace ZaldeTec.Automapper;

using System.Collections.Generic;
using AutoMapper;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.DTOs.BackgroundProcessDTOs;
using System.Linq;
using ZaldeTec.DTOs.BackgroundProcessesDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportData;

/// <summary>
/// AutoMapper reads the maps this profile registers when the profile is added to a mapper
/// configuration; nothing here maps at construction time.
/// </summary>
public class BackgroundProcessProfile : Profile
{
	/// <summary>
	/// All maps are declared as chained CreateMap calls; the returned expressions are discarded
	/// because only their registration in the profile matters.
	/// </summary>
	public BackgroundProcessProfile()
	{
		// A plain same-type map copies every matching member, Id included, so mapping one process
		// onto another makes the destination take the source's identity.
		_ = this.CreateMap<BackgroundProcess, BackgroundProcess>();
		// Id is ignored so that copying an artefact onto an existing instance keeps the
		// destination's Id while updating the other members.
		_ = this.CreateMap<BackgroundProcessArtefact, BackgroundProcessArtefact>()
			.ForMember(dest => dest.Id, opt => opt.Ignore());
		// Same as for artefacts: Id is ignored, so the destination subscription keeps its own key
		// when its other values are overwritten.
		_ = this.CreateMap<BackgroundProcessSubscription, BackgroundProcessSubscription>()
			.ForMember(dest => dest.Id, opt => opt.Ignore());

		// The enumerable maps let a whole sequence be mapped in one call, with AutoMapper applying
		// the element map above to each item.
		_ = this.CreateMap<IEnumerable<BackgroundProcess>, IEnumerable<BackgroundProcess>>();
		// Each artefact in the sequence goes through the artefact map, so each result keeps
		// whatever Id the destination element had rather than the source's.
		_ = this.CreateMap<IEnumerable<BackgroundProcessArtefact>, IEnumerable<BackgroundProcessArtefact>>();
		// Each subscription in the sequence is mapped through the subscription map above, with its
		// Id ignored.
		_ = this.CreateMap<IEnumerable<BackgroundProcessSubscription>, IEnumerable<BackgroundProcessSubscription>>();

		//entity to DTO
		_ = this.CreateMap<(BackgroundProcess BackgroundProcess, (Models.Enums.BackgroundProcess.BackgroundProcessStatus
			Status, string? Message) State), BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>>()
			.ForMember(dest => dest.Id, opt => opt.MapFrom(ost => ost.BackgroundProcess.Id))
			.ForMember(dest => dest.JobId, opt => opt.MapFrom(ost => ost.BackgroundProcess.JobId))
			.ForMember(dest => dest.OwnerId, opt => opt.MapFrom(ost => ost.BackgroundProcess.OwnerId))
			.ForMember(dest => dest.Type, opt => opt.MapFrom(ost => ost.BackgroundProcess.Type))
			.ForMember(dest => dest.DateTimeStart, opt => opt.MapFrom(ost => ost.BackgroundProcess.DateTimeStart))
			.ForMember(dest => dest.DateTimeEnd, opt => opt.MapFrom(ost => ost.BackgroundProcess.DateTimeEnd))
			.ForMember(dest => dest.Parameters, opt => opt.MapFrom(ost => ost.BackgroundProcess.Parameters))
			.ForMember(dest => dest.Status, opt => opt.MapFrom(ost => ost.State.Status))
			.ForMember(dest => dest.Message, opt => opt.MapFrom(ost => ost.State.Message));

		//entity to DTO
		_ = this.CreateMap<(BackgroundProcess BackgroundProcess, (Models.Enums.BackgroundProcess.BackgroundProcessStatus
			Status, string? Message) State), BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>>()
			.ForMember(dest => dest.Id, opt => opt.MapFrom(ost => ost.BackgroundProcess.Id))
			.ForMember(dest => dest.JobId, opt => opt.MapFrom(ost => ost.BackgroundProcess.JobId))
			.ForMember(dest => dest.OwnerId, opt => opt.MapFrom(ost => ost.BackgroundProcess.OwnerId))
			.ForMember(dest => dest.Type, opt => opt.MapFrom(ost => ost.BackgroundProcess.Type))
			.ForMember(dest => dest.DateTimeStart, opt => opt.MapFrom(ost => ost.BackgroundProcess.DateTimeStart))
			.ForMember(dest => dest.DateTimeEnd, opt => opt.MapFrom(ost => ost.BackgroundProcess.DateTimeEnd))
			.ForMember(dest => dest.Parameters, opt => opt.MapFrom(ost => ost.BackgroundProcess.Parameters))
			.ForMember(dest => dest.Status, opt => opt.MapFrom(ost => ost.State.Status))
			.ForMember(dest => dest.Message, opt => opt.MapFrom(ost => ost.State.Message));

		//entity to DTO
		_ = this.CreateMap<(BackgroundProcess BackgroundProcess, (Models.Enums.BackgroundProcess.BackgroundProcessStatus
			Status, string? Message) State), BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>>()
			.ForMember(dest => dest.Id, opt => opt.MapFrom(ost => ost.BackgroundProcess.Id))
			.ForMember(dest => dest.JobId, opt => opt.MapFrom(ost => ost.BackgroundProcess.JobId))
			.ForMember(dest => dest.OwnerId, opt => opt.MapFrom(ost => ost.BackgroundProcess.OwnerId))
			.ForMember(dest => dest.Type, opt => opt.MapFrom(ost => ost.BackgroundProcess.Type))
			.ForMember(dest => dest.DateTimeStart, opt => opt.MapFrom(ost => ost.BackgroundProcess.DateTimeStart))
			.ForMember(dest => dest.DateTimeEnd, opt => opt.MapFrom(ost => ost.BackgroundProcess.DateTimeEnd))
			.ForMember(dest => dest.Parameters, opt => opt.MapFrom(ost => ost.BackgroundProcess.Parameters))
			.ForMember(dest => dest.Status, opt => opt.MapFrom(ost => ost.State.Status))
			.ForMember(dest => dest.Message, opt => opt.MapFrom(ost => ost.State.Message));

		//entity to DTO
		_ = this.CreateMap<(BackgroundProcess BackgroundProcess, (Models.Enums.BackgroundProcess.BackgroundProcessStatus
			Status, string? Message) State), BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>>()
			.ForMember(dest => dest.Id, opt => opt.MapFrom(ost => ost.BackgroundProcess.Id))
			.ForMember(dest => dest.JobId, opt => opt.MapFrom(ost => ost.BackgroundProcess.JobId))
			.ForMember(dest => dest.OwnerId, opt => opt.MapFrom(ost => ost.BackgroundProcess.OwnerId))
			.ForMember(dest => dest.Type, opt => opt.MapFrom(ost => ost.BackgroundProcess.Type))
			.ForMember(dest => dest.DateTimeStart, opt => opt.MapFrom(ost => ost.BackgroundProcess.DateTimeStart))
			.ForMember(dest => dest.DateTimeEnd, opt => opt.MapFrom(ost => ost.BackgroundProcess.DateTimeEnd))
			.ForMember(dest => dest.Parameters, opt => opt.MapFrom(ost => ost.BackgroundProcess.Parameters))
			.ForMember(dest => dest.Status, opt => opt.MapFrom(ost => ost.State.Status))
			.ForMember(dest => dest.Message, opt => opt.MapFrom(ost => ost.State.Message));

		//DTO to entity
		_ = this.CreateMap<BackgroundProcessDto<IBackgroundProcessParametersDto>, BackgroundProcess>()
			.ForMember(dest => dest.Parameters, ost => ost.MapFrom<BackgroundProcessParametersResolver>());

		// C# class generics are invariant, so a BackgroundProcessDto of a concrete parameter type
		// does not match the map keyed on the interface type above. Each concrete kind therefore
		// needs its own DTO-to-entity map. Here Parameters is taken directly from the DTO, and
		// AutoMapper converts it using the parameter map registered later for this parameter type.
		_ = this.CreateMap<BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>,
			BackgroundProcess>()
			.ForMember(dest => dest.Parameters, ost => ost.MapFrom(ost => ost.Parameters));

		// Dashboard PDF DTOs are turned back into entities, with Parameters handed to the
		// dashboard parameter map below.
		_ = this.CreateMap<BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>, BackgroundProcess>()
			.ForMember(dest => dest.Parameters, ost => ost.MapFrom(ost => ost.Parameters));

		// Application PDF DTOs are turned back into entities, with Parameters handed to the
		// application parameter map below.
		_ = this.CreateMap<BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>, BackgroundProcess>()
			.ForMember(dest => dest.Parameters, ost => ost.MapFrom(ost => ost.Parameters));

		// Data-export DTOs are turned back into entities, with Parameters handed to the
		// applications parameter map below, which fills a collection rather than a single
		// application.
		_ = this.CreateMap<BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>, BackgroundProcess>()
			.ForMember(dest => dest.Parameters, ost => ost.MapFrom(ost => ost.Parameters));

		//DTO to VM
		_ = this.CreateMap<BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>,
				ZaldeTec.ViewModels.BackgroundProcesses.BackgroundProcessResponse>()
			.ForMember(dest => dest.Id, opt => opt.MapFrom(ost => ost.Id))
			.ForMember(dest => dest.Type, opt => opt.MapFrom(ost => ost.Type))
			.ForMember(dest => dest.DateTimeStart, opt => opt.MapFrom(ost => ost.DateTimeStart))
			.ForMember(dest => dest.DateTimeEnd, opt => opt.MapFrom(ost => ost.DateTimeEnd))
			.ForMember(dest => dest.MetaData, opt => opt.MapFrom(ost => ost.Parameters.ToString()))
			.ForMember(dest => dest.Title, opt => opt.MapFrom(ost => ost.Parameters.ApplicationName))
			.ForMember(dest => dest.Status, opt => opt.MapFrom(ost => ost.Status))
			.ForMember(dest => dest.Message, opt => opt.MapFrom(ost => ost.Message));

		// MetaData is whatever the parameter DTO's ToString returns. Title is the dashboard name,
		// so the response shows which dashboard was exported.
		_ = this.CreateMap<BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>,
				ZaldeTec.ViewModels.BackgroundProcesses.BackgroundProcessResponse>()
			.ForMember(dest => dest.Id, opt => opt.MapFrom(ost => ost.Id))
			.ForMember(dest => dest.Type, opt => opt.MapFrom(ost => ost.Type))
			.ForMember(dest => dest.DateTimeStart, opt => opt.MapFrom(ost => ost.DateTimeStart))
			.ForMember(dest => dest.DateTimeEnd, opt => opt.MapFrom(ost => ost.DateTimeEnd))
			.ForMember(dest => dest.MetaData, opt => opt.MapFrom(ost => ost.Parameters.ToString()))
			.ForMember(dest => dest.Title, opt => opt.MapFrom(ost => ost.Parameters.DashboardName))
			.ForMember(dest => dest.Status, opt => opt.MapFrom(ost => ost.Status))
			.ForMember(dest => dest.Message, opt => opt.MapFrom(ost => ost.Message));

		// Same shape as the dashboard response, except that Title comes from DashboardItemName.
		_ = this.CreateMap<BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>,
				ZaldeTec.ViewModels.BackgroundProcesses.BackgroundProcessResponse>()
			.ForMember(dest => dest.Id, opt => opt.MapFrom(ost => ost.Id))
			.ForMember(dest => dest.Type, opt => opt.MapFrom(ost => ost.Type))
			.ForMember(dest => dest.DateTimeStart, opt => opt.MapFrom(ost => ost.DateTimeStart))
			.ForMember(dest => dest.DateTimeEnd, opt => opt.MapFrom(ost => ost.DateTimeEnd))
			.ForMember(dest => dest.MetaData, opt => opt.MapFrom(ost => ost.Parameters.ToString()))
			.ForMember(dest => dest.Title, opt => opt.MapFrom(ost => ost.Parameters.DashboardItemName))
			.ForMember(dest => dest.Status, opt => opt.MapFrom(ost => ost.Status))
			.ForMember(dest => dest.Message, opt => opt.MapFrom(ost => ost.Message));

		// Data exports can cover several applications, so Title joins their names with a comma and
		// a space. For example, applications named "Sales" and "Stock" give "Sales, Stock", and a
		// single application gives just its name with no separator.
		_ = this.CreateMap<BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>,
				ZaldeTec.ViewModels.BackgroundProcesses.BackgroundProcessResponse>()
			.ForMember(dest => dest.Id, opt => opt.MapFrom(ost => ost.Id))
			.ForMember(dest => dest.Type, opt => opt.MapFrom(ost => ost.Type))
			.ForMember(dest => dest.DateTimeStart, opt => opt.MapFrom(ost => ost.DateTimeStart))
			.ForMember(dest => dest.DateTimeEnd, opt => opt.MapFrom(ost => ost.DateTimeEnd))
			.ForMember(dest => dest.MetaData, opt => opt.MapFrom(ost => ost.Parameters.ToString()))
			.ForMember(dest => dest.Title, opt => opt.MapFrom(ost => string.Join(", ", ost.Parameters.Applications.Select(x => x.ApplicationName))))
			.ForMember(dest => dest.Status, opt => opt.MapFrom(ost => ost.Status))
			.ForMember(dest => dest.Message, opt => opt.MapFrom(ost => ost.Message));

		//DTO to Parameter
		_ = this.CreateMap<ExportPdfApplicationBackgroundProcessParametersDto, BackgroundProcessParameters>()
			.ForMember(dest => dest.Application, opt => opt.MapFrom<BackgroundProcessFromDtoParametersApplicationMapper>());

		// Only Dashboard is filled by a resolver here; any other members of the parameter entity
		// are left to AutoMapper's name-matching convention.
		_ = this.CreateMap<ExportPdfDashboardBackgroundProcessParametersDto, BackgroundProcessParameters>()
			.ForMember(dest => dest.Dashboard, opt => opt.MapFrom<BackgroundProcessFromDtoParametersDashboardMapper>());

		// The dashboard-item variant fills only DashboardItem through its resolver, the same way
		// the map above fills Dashboard.
		_ = this.CreateMap<ExportPdfDashboardItemBackgroundProcessParametersDto, BackgroundProcessParameters>()
			.ForMember(dest => dest.DashboardItem, opt => opt.MapFrom<BackgroundProcessFromDtoParametersDashboardItemMapper>());

		// The data-export variant fills the Applications collection through its resolver, matching
		// the list carried by the DTO rather than one application.
		_ = this.CreateMap<ExportDataApplicationsBackgroundProcessParametersDto, BackgroundProcessParameters>()
			.ForMember(dest => dest.Applications, opt => opt.MapFrom<BackgroundProcessFromDtoParametersApplicationsMapper>());
			
		// The DTO is created through its three-argument constructor from Id, BackgroundProcessId
		// and Name. AutoMapper then still assigns any other matching settable members on the
		// constructed object.
		_ = this.CreateMap<BackgroundProcessArtefact, BackgroundProcessArtefactDto>()
			.ConstructUsing(bpa => new BackgroundProcessArtefactDto(bpa.Id, bpa.BackgroundProcessId, bpa.Name));
	}
}
