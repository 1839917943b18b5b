/*
 * Exports an Expression: the static CommonMapper builds the view, then each field reference is
 * exported through its own Export extension and collected into a list.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.ExportExtensions.DataConfigs;

public static class ExpressionExportExtensions
{
    public static ExpressionExportView Export(this Expression expression,
                                              IMapper mapper,
                                              ExportSettingsEnum settings = ExportSettingsEnum.Default)
    {
        var exportView = CommonMapper.MapToExpressionExportView(expression);

        // A null FieldReferences short-circuits the whole chain, so the view's FieldReferences
        // becomes null, not an empty list.
        exportView.FieldReferences = expression.FieldReferences?.Select(x => x.Export(mapper, settings))
                                               .ToList();

        return exportView;
    }
}
