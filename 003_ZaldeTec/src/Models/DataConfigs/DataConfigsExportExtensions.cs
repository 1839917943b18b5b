using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.ViewModels.Application;
namespace ZaldeTec.Models.DataConfigs;

/// <summary>
/// The Export methods of the dashboard item field, expression and conditional format entities.
/// The entities moved to ZaldeTec.Database (which cannot see the export views of this project), so
/// their Export methods stand here as extension methods; callers keep writing entity.Export(...).
/// </summary>
public static class DataConfigsExportExtensions
{
	/// <summary>
	/// Uses the AutoMapper profile. The view carries the link as far as that profile maps it.
	/// </summary>
	public static NestedExpressionReferencesExportView Export(this NestedExpressionReference self, IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
		return mapper.Map<NestedExpressionReferencesExportView>(self);
	}

	public static ExpressionApplicationReferenceExportView Export(this ExpressionApplicationReference self, IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
        // Uses the MapToExpressionApplicationReferenceExportView extension, not the AutoMapper
        // profiles.
        return self.MapToExpressionApplicationReferenceExportView();
	}

	public static DashboardItemMeasureExportView Export(this DashboardItemMeasure self, IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
		var exportView = mapper.Map<DashboardItemMeasureExportView>(self);
		
		// With no expression, the view keeps whatever the profile set for Expression.
		if (self.Expression != null)
		{
			exportView.Expression = self.Expression.Export(mapper, settings);
		}
		
		return exportView;
	}

	public static ExpressionFieldReferenceExportView Export(this ExpressionFieldReference self, IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
		// Uses the MapToExpressionFieldReferenceExportView extension, not the AutoMapper profiles.
		return self.MapToExpressionFieldReferenceExportView();
	}

	public static ExpressionExportView Export(this Expression self, IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
		// Uses the MapToExpressionExportView extension, not the AutoMapper profiles.
		var expression = self.MapToExpressionExportView();

		// A null FieldReferences stays null in the view, because the null-conditional operator
		// skips the whole chain.
		expression.FieldReferences = self.FieldReferences
			?.Select(x => x.Export(mapper, settings))
			.ToList();

		return expression;
	}

	public static DashboardItemFieldExportView Export(this DashboardItemField self, IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
		var exportView = mapper.Map<DashboardItemFieldExportView>(self);
		// The measure goes through its own Export so its expression uses the custom path. A null
		// measure exports as null.
		exportView.DashboardItemMeasure = self.DashboardItemMeasure?.Export(mapper, settings);
		return exportView;
	}

	public static MarkSettingsConditionalFormatExportView Export(this MarkSettingsConditionalFormat self, IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
		var export = mapper.Map<MarkSettingsConditionalFormatExportView>(self);

		// There is no null guard here, so Rules must be loaded or assigned before Export is
		// called.
		export.Rules = self.Rules
			.Select(s => s.Export(mapper, settings))
			.ToList();
		
		return export;
	}

	public static LineSettingsConditionalFormatExportView Export(this LineSettingsConditionalFormat self, IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
		var export = mapper.Map<LineSettingsConditionalFormatExportView>(self);

		// There is no null guard here, so Rules must be loaded or assigned before Export is
		// called.
		export.Rules = self.Rules
			.Select(s => s.Export(mapper, settings))
			.ToList();
		
		return export;
	}

	/// <summary>
	/// self.Rules are exported one by one with the same settings, replacing whatever the profile put in
	/// them.
	/// </summary>
	public static DashboardItemConditionalFormatExportView Export(this DashboardItemConditionalFormat self, IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
		var export = mapper.Map<DashboardItemConditionalFormatExportView>(self);

		// A null Rules collection becomes an empty list, so the exported view always has a list.
		export.Rules = self.Rules?
			.Select(x => x.Export(mapper, settings))
			.ToList() ?? [];
		
		return export;
	}

	/// <summary>
	/// Uses the AutoMapper profile only. The parent format id is carried as far as the profile maps
	/// it.
	/// </summary>
	public static MarkSettingsConditionalFormattingRuleExportView Export(this MarkSettingsConditionalFormattingRule self, IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
		return mapper.Map<MarkSettingsConditionalFormattingRuleExportView>(self);
	}
}
