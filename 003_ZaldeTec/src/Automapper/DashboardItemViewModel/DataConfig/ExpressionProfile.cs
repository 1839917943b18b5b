/*
 * Maps Expression entities to export views and back. FieldReferences is skipped in both
 * directions, so that collection has to be filled separately.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfig;

public class ExpressionProfile : Profile
{
    public ExpressionProfile()
    {
        CreateMap<Expression, ExpressionExportView>().ForMember(dest => dest.FieldReferences, opt => opt.Ignore());
        CreateMap<ExpressionExportView, Expression>().ForMember(dest => dest.FieldReferences, opt => opt.Ignore());
    }
}
