/*
 * Context for join and union steps: it extends the data-source context with a counter that the
 * factory supplies when it creates those transformations.
 */
namespace ZaldeTec.Transformations;

using ZaldeTec.DataHandlers;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.DataSet;

public record class TransformationContextWithUnionJoin(
    AbstractDatabaseHandler DatabaseHandler,
    List<DataSetFieldViewModel> Fields,
    DataSetTransformationViewModel Transformation,
    string ConnectionString,
    DataSource? DataSource,
    int UnionJoinCounter
) : TransformationContextWithDataSource(
    DatabaseHandler,
    Fields,
    Transformation,
    ConnectionString,
    DataSource
);
