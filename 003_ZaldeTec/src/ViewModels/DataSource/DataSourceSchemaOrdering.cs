/*
 * Builds the sort order for schema rows from a SortDirection for Name and Alias. It uses the same
 * normalized keys as the filter record, so sorting ignores case and surrounding whitespace.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.ETL.SchemaBrowser.DTOs;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ZaldeTec.ViewModels.DataSource
{
	public record DataSourceSchemaOrdering : IQueryOrdering<DataSourceSchemaDto>
	{
		public SortDirection Name { get; set; }

		public SortDirection Alias { get; set; }


		public IEnumerable<PropertySort<DataSourceSchemaDto>> GetOrdering()
			=> this.Bind(bindings =>
			{
				// Blank names all map to null, so empty and whitespace-only names share one sort
				// position.
				bindings.Add(Name, x => string.IsNullOrWhiteSpace(x.Name) ? null : x.Name.Trim().ToLower());
				bindings.Add(Alias, x => string.IsNullOrWhiteSpace(x.Alias) ? null : x.Alias.Trim().ToLower());
			});
	}
}
