/*
 * Carries paging, free-text search, sort and filter settings for a schema list, plus the selected
 * data-source ids. It ties the filter and ordering records to the schema row type through one
 * request contract.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.ETL.SchemaBrowser.DTOs;
using System.Collections.Generic;

namespace ZaldeTec.ViewModels.DataSource
{
	public sealed record DataSourceSchemaPageRequest(
		int? PageNumber,
		int? PageSize,
		string SearchText,
		DataSourceSchemaOrdering[] Sort,
		DataSourceSchemaFilter Filters,
		IEnumerable<int> SelectedDataSources
	) : IFullRequest<DataSourceSchemaDto, DataSourceSchemaFilter, DataSourceSchemaOrdering>
	{
		/// <summary>
		/// Search runs on the raw Name and Alias values, unlike the filter and ordering, which trim
		/// and lowercase them first.
		/// </summary>
		public IEnumerable<System.Linq.Expressions.Expression<System.Func<DataSourceSchemaDto, string>>> GetSearchProperties()
			=> ((IQuerySearchFilter<DataSourceSchemaDto>)this).Props(
				x => x.Name,
				x => x.Alias
			);
	}
}
