/*
 * Query parameters for paging, free-text search, an array of sort orders and one filter set, bound
 * by QueryModelBinder; every part is nullable.
 */
using Microsoft.AspNetCore.Mvc;

using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Interfaces;

using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.ViewModels.License;

[ModelBinder(BinderType = typeof(QueryModelBinder))]
public sealed record LicenseUsageRequest(
    int? PageNumber,
    int? PageSize,
    string? SearchText,
    LicenseUsageViewModelOrdering[]? Sort,
    LicenseUsageViewModelFilter? Filters) : IQueryPaging;
