/*
 * Carries a paged user query as one record: optional page number and size, search text, sort
 * orders and filters, all typed over UserQueryModel.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.Users;

public sealed record UserPageRequest(int? PageNumber,
    int? PageSize,
    string? SearchText,
    UserOrdering[]? Sort,
    UserFilter? Filters
) : IFullRequest<UserQueryModel, UserFilter, UserOrdering>
{
    /// <summary>
    /// Returns selectors for UserName, Email and DisplayName, passed through the Props extension,
    /// as this request's search properties.
    /// </summary>
    public IEnumerable<Expression<Func<UserQueryModel, string>>> GetSearchProperties() =>
        this.Props(
            x => x.UserName,
            x => x.Email,
            x => x.DisplayName
        );
}
