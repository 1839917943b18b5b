/*
 * Exports an ExpressionFieldReference by passing it to CommonMapper, the same static mapper used
 * for the parent expression.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.ExportExtensions.DataConfigs;

public static class ExpressionFieldReferenceExportExtensions
{
    /// <summary>
    /// Called once for each element of Expression.FieldReferences by the expression export.
    /// </summary>
    public static ExpressionFieldReferenceExportView Export(this ExpressionFieldReference reference,
                                                            IMapper mapper,
                                                            ExportSettingsEnum settings = ExportSettingsEnum.Default) =>
        CommonMapper.MapToExpressionFieldReferenceExportView(reference);
}
