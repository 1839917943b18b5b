/*
 * A From and To timestamp pair, each with its UTC offset.
 */
namespace ZaldeTec.ViewModels.Users.External.PostUsers.RequestModels;

using System;

public sealed record ExternalUserPageDateRangeRequest
{
    public DateTimeOffset From { get; init; }

    public DateTimeOffset To { get; init; }
}
