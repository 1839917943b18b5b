using ZaldeTec.Core.Enums.External;
using ZaldeTec.Core.Extensions;
using ZaldeTec.ViewModels.DataSource.External.GetDataSources;

namespace ZaldeTec.ViewModels.DataSource.External.GetDataSource;

/// <summary>
/// Маппер для ответа для внешнего API получения деталей источника данных 
/// </summary>
internal static class ExternalDataSourceDetailsResponseMapper
{
	/// <summary>
	/// Маппирование из <see cref="GetDataSourceViewModel"/> в <see cref="ExternalDataSourceDetailsResponse"/>
	/// </summary>
	/// <param name="source"><see cref="GetDataSourceViewModel"/> модель получения деталей источника данных</param>
	/// <returns>Ответ для внешнего API получения деталей источника данных</returns>
	internal static ExternalDataSourceDetailsResponse ToExternalDataSourceDetailsResponse(this GetDataSourceViewModel source)
	{
		// DataSourceType and Category are converted unconditionally. A null
		// DatasetCreationRestriction stays null and is then left out of the JSON because of
		// WhenWritingNull. A non-null value is written as the enum name, not its number.
		return new()
		{
			Id = source.Id,
			Name = source.Name,
			Description = source.Description,
			DataSourceType = source.DataSourceType.ToEnum<ExternalDataSourceType>(),
			Category = source.Category.ToEnum<ExternalDataSourceCategory>(),
			DatasetCreationRestriction = source.DatasetCreationRestriction?.ToEnum<ExternalDatasetCreationRestriction>(),
			Params = source.Params,
			QuoteSymbol = source.QuoteSymbol,
			AccessModifiers = source.AccessModifiers.ToExternalResourceModifierResponse(),
			Errors = source.Errors
		};
	}

	/// <summary>
	/// Маппирование из <see cref="ResourceModifierViewModel"/> в <see cref="ExternalDataSourceResourceModifierResponse"/>
	/// </summary>
	/// <param name="modifier"><see cref="ResourceModifierViewModel"/> модель доступа источника данных</param>
	/// <returns>Модель доступа источника данных для внешнего API</returns>
	private static ExternalDataSourceResourceModifierResponse? ToExternalResourceModifierResponse(this ResourceModifierViewModel? modifier)
	{
		// This follows the same null rule as the list mapper's private copy of this method, so
		// keep the two in step.
		return modifier is null ? null : new()
		{
			Self = modifier.Self,
			Children = modifier.Children,
			Parent = modifier.Parent
		};
	}
}
