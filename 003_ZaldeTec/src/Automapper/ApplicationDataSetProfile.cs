/*
 * Registers AutoMapper maps for application data sets: entity-to-entity copies, plus conversion to
 * and from the export view.
 */
using AutoMapper;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper;

public sealed class ApplicationDataSetProfile: Profile
{
    public ApplicationDataSetProfile()
    {
        // Id and DataSet are ignored, so the target keeps its own identity and linked data set.
        CreateMap<ApplicationDataSet, ApplicationDataSet>().ForMember(dest => dest.Id, opt => opt.Ignore()).ForMember(dest => dest.DataSet, opt => opt.Ignore());

        CreateMap<ApplicationDataSet, ApplicationDataSetExportView>();
        // Id is ignored, so an imported view never sets the entity's Id.
        CreateMap<ApplicationDataSetExportView, ApplicationDataSet>().ForMember(dest => dest.Id, opt => opt.Ignore());
    }
}
