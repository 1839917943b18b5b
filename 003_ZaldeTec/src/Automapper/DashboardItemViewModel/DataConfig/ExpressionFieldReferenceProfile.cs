/*
 * Registers AutoMapper maps in both directions between the ExpressionFieldReference entity and its
 * export view, so one profile serves both export and import. Members are matched by AutoMapper's
 * default name conventions.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfig
{
    public class ExpressionFieldReferenceProfile : Profile
    {
        public ExpressionFieldReferenceProfile()
        {
            CreateMap<ExpressionFieldReference, ExpressionFieldReferenceExportView>();
            CreateMap<ExpressionFieldReferenceExportView, ExpressionFieldReference>();
        }
    }
}
