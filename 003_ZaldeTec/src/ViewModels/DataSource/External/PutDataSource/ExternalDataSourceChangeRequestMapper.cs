/*
 * Copies the four fields of an incoming change request one to one into a ChangeDataSourceRequest,
 * with no validation or conversion on the way.
 */
namespace ZaldeTec.ViewModels.DataSource.External.PutDataSource;

internal static class ExternalDataSourceChangeRequestMapper
{
    internal static ChangeDataSourceRequest ToChangeDataSourceRequest(this ExternalDataSourceChangeRequest request)
    {
        return new ChangeDataSourceRequest
        {
            Name = request.Name,
            Description = request.Description,
            TypeId = request.TypeId,
            Params = request.Params
        };
    }
}
