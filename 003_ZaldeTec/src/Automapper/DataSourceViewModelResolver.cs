/*
 * Supplies the view model's Description from the entity. A null description becomes an empty
 * string, so the view never receives null there.
 */
using AutoMapper;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.DataSource;

namespace ZaldeTec.Automapper;

public sealed class DataSourceViewModelResolver : IValueResolver<DataSource, DataSourceViewModel, string>
{
    public string Resolve(DataSource source, DataSourceViewModel destination, string destMember,
        ResolutionContext context) =>
        source.Description ?? string.Empty;
}
