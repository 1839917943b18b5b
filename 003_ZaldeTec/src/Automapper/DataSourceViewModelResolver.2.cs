using AutoMapper;
using ZaldeTec.Infrastructure.Resources;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.DataSource;
using DataSource = ZaldeTec.Models.DataSource;

namespace ZaldeTec.Automapper;

/// <summary>
/// The data source view model resolver.
/// </summary>
/// <seealso cref="IValueResolver{DataSource, DataSourceViewModel, string}"/>
public sealed class DataSourceViewModelResolver : IValueResolver<
    DataSource, DataSourceViewModel,
    string>
{
    /// <summary>
    /// Resolves the value using the specified source.
    /// </summary>
    /// <param name="source">The source.</param>
    /// <param name="destination">The destination.</param>
    /// <param name="destMember">The dest member.</param>
    /// <param name="context">The context.</param>
    /// <returns>The resolved <see cref="string"/>.</returns>
    public string Resolve(
        DataSource source,
        DataSourceViewModel destination, string destMember,
        ResolutionContext context)
    {
        // A missing description becomes an empty string, so views never receive null and need no
        // null check before rendering.
        return source.Description ?? string.Empty;
    }
}
