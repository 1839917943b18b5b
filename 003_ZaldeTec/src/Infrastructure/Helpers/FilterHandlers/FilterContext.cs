/*
 * Carries the requesting user's id, possibly null, as an immutable value.
 */
using Microsoft.AspNetCore.Http;

namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

public readonly record struct FilterContext(string? RequestingUserId)
{
}
