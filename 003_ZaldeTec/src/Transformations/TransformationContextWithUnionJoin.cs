/*
 * Context record for join and union transformations that adds a counter to the data source
 * context; the factory passes its counter and then increments it, so each join or union it creates
 * gets the next number.
 */
using ZaldeTec.DataHandlers;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.DataSet;
namespace ZaldeTec.Transformations;

public record TransformationContextWithUnionJoin(
    AbstractDatabaseHandler DatabaseHandler,
    List<DataSetFieldViewModel> Fields,
    DataSetTransformationViewModel? Transformation,
    string ConnectionString,
    DataSource? DataSource,
    int UnionJoinCounter) : TransformationContextWithDataSource(
    DatabaseHandler, Fields, Transformation, ConnectionString, DataSource)
{
    public int UnionJoinCounter { get; } = UnionJoinCounter;
}
