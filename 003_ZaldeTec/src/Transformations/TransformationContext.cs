/*
 * Immutable positional records bundle the inputs a transformation step needs: a database handler,
 * the data set fields, one transformation or a list of them, and a connection string.
 * Single-transformation contexts derive from BaseTransformationContext and so satisfy
 * ITransformationContext. Pack contexts derive from BasePackTransformationContext, which
 * implements no interface here.
 */
using ZaldeTec.DataHandlers;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.DataSet;
using System.Collections.Generic;

namespace ZaldeTec.Transformations
{
    public record BaseTransformationContext(AbstractDatabaseHandler DatabaseHandler, List<DataSetFieldViewModel> Fields, DataSetTransformationViewModel Transformation, string ConnectionString) : ITransformationContext;

    public record BasePackTransformationContext(AbstractDatabaseHandler DatabaseHandler, List<DataSetFieldViewModel> Fields, List<DataSetTransformationViewModel> Transformations, string ConnectionString);
    /// <summary>
    /// Adds no members and passes its parameters to the base record. Being a distinct record type,
    /// it never equals a BaseTransformationContext that holds the same values.
    /// </summary>
    public record TransformationContextWithConnection(AbstractDatabaseHandler DatabaseHandler, List<DataSetFieldViewModel> Fields, DataSetTransformationViewModel Transformation, string ConnectionString) : BaseTransformationContext(DatabaseHandler, Fields, Transformation, ConnectionString);

    public record TransformationContextWithDataSource(AbstractDatabaseHandler DatabaseHandler, List<DataSetFieldViewModel> Fields, DataSetTransformationViewModel Transformation, string ConnectionString, DataSource DataSource) : TransformationContextWithConnection(DatabaseHandler, Fields, Transformation, ConnectionString);
    /// <summary>
    /// Here DataSource comes before ConnectionString, the reverse of
    /// TransformationContextWithDataSource, so positional construction must follow this order.
    /// </summary>
    public record TransformationContextPackWithDataSource(AbstractDatabaseHandler DatabaseHandler, List<DataSetFieldViewModel> Fields, List<DataSetTransformationViewModel> Transformations, DataSource DataSource, string ConnectionString) : BasePackTransformationContext(DatabaseHandler, Fields, Transformations, ConnectionString);
    

    public record TransformationContextWithKerberosFlow(AbstractDatabaseHandler DatabaseHandler, List<DataSetFieldViewModel> Fields, DataSetTransformationViewModel Transformation, string ConnectionString, bool KerberosFlow) : TransformationContextWithConnection(DatabaseHandler, Fields, Transformation, ConnectionString);
}
