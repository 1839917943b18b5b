/*
 * Builds filter expressions over schema rows from optional Name and Alias string filters. Each
 * filter is paired with a key that maps blank values to null and otherwise trims and lowercases
 * them.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.ETL.SchemaBrowser.DTOs;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ZaldeTec.ViewModels.DataSource
{
	public sealed record DataSourceSchemaFilter : IQueryFilter<DataSourceSchemaDto>
	{
		public StringFilter Name { get; set; }

		public StringFilter Alias { get; set; }


		public IEnumerable<Expression<Func<DataSourceSchemaDto, bool>>> GetFilters()
			=> this.Bind(bindings =>
			{
				// Key example: "  Sales " becomes "sales", while "" or "   " becomes null, so the
				// Name filter sees the normalized value and not the raw one.
				bindings.Add<string>(Name, x => string.IsNullOrWhiteSpace(x.Name) ? null : x.Name.Trim().ToLower());
				bindings.Add<string>(Alias, x => string.IsNullOrWhiteSpace(x.Alias) ? null : x.Alias.Trim().ToLower());
			});
	}
}
