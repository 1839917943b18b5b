/*
 * Defines a filter on section access rows by application id. It turns the filter into predicate
 * expressions for the IQueryFilter contract.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.SectionAccess;

namespace ZaldeTec.Repositories.Implementation.Applications;

public sealed record SectionAccessTableRepositoryFilter : IQueryFilter<SectionAccessTable>
{
    public PropertyFilter<int>? ApplicationId { get; init; }

    [SuppressMessage("Style", "IDE0330:Usar tipo de referencia anulable", Justification = "Para que pueda ser mapeado correctamente a la interface IQueryFilter<>")]
    public IEnumerable<Expression<Func<SectionAccessTable, bool>>> GetFilters()
        => this.Bind(bindings =>
        {
            // Pairs the ApplicationId criterion with the entity's ApplicationId property, so
            // GetFilters can yield a predicate on that column.
            bindings.Add(ApplicationId, x => x.ApplicationId);
        });
}
