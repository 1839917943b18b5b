/*
 * Exports an ExpressionApplicationReference through the static ApplicationMapper instead of
 * AutoMapper.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.ExportExtensions.DataConfigs;

public static class ExpressionApplicationReferenceExportExtensions
{
    /// <summary>
    /// The result depends only on the reference itself, since
    /// ApplicationMapper.MapToExpressionApplicationReferenceExportView receives nothing else.
    /// </summary>
    public static ExpressionApplicationReferenceExportView Export(this ExpressionApplicationReference reference,
                                                                  IMapper mapper,
                                                                  ExportSettingsEnum settings = ExportSettingsEnum.Default) =>
        ApplicationMapper.MapToExpressionApplicationReferenceExportView(reference);
}
