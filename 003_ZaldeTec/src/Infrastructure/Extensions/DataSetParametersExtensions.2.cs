/*
 * Reads typed values from ETL table parameter lists and adds warehouse parameters to data sets.
 */
using ZaldeTec.Models;
using ZaldeTec.Core.Configuration;

namespace ZaldeTec.Infrastructure.Extensions;

public static class DataSetParametersExtensions
{
	/// <summary>
	/// Takes the first parameter whose name matches exactly; if none matches, First throws
	/// InvalidOperationException. Enum targets are parsed ignoring case, so "csv" and "Csv" give
	/// the same member. Other targets go through Convert.ChangeType, which throws when the text
	/// can't be converted.
	/// </summary>
	public static T GetValue<T>(this IEnumerable<Models.ETL.EtlTableParameter> parameters, string name)
	{
		var parameter = parameters.First(x => x.Name == name);
		if (typeof(T).IsEnum)
			return (T)Enum.Parse(typeof(T), parameter.Value, true);

		return (T)Convert.ChangeType(parameter.Value, typeof(T));
	}

	[Obsolete("This method uses current culture info, which is unlikely needed. If you need current culture info, use `GetValue<string>()` instead.")]
	public static string GetValue(this IEnumerable<Models.ETL.EtlTableParameter> parameters, string name) =>
		parameters.First(x => string.Equals(x.Name, name)).Value;


	/// <summary>
	/// Only Excel file sources get the FolderDatasetTempTableSchema entry; for other categories the
	/// data set comes back unchanged. The same instance is returned so that calls can chain.
	/// </summary>
	public static DataSet AddDwhParameters(this DataSet dataset, DatabaseSettings databaseSettings)
	{
		ArgumentNullException.ThrowIfNull(dataset);
		ArgumentNullException.ThrowIfNull(dataset.Parameters);
		ArgumentNullException.ThrowIfNull(dataset.DataSource);
		ArgumentNullException.ThrowIfNull(databaseSettings);

		if (dataset.DataSource.Category == Core.Enums.DataSourceCategory.File_EXCEL)
		{
			dataset.Parameters.Add(new DataSetParameter
			{
				Name = "FolderDatasetTempTableSchema",
				Value = databaseSettings.DataWarehouse.Sources.All.SchemaName,
			});
		}

		return dataset;
	}
}
