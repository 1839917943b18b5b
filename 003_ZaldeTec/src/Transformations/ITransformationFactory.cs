/*
 * Declares creation of transformations from a database handler, dataset fields, a data source and
 * an optional default connection string.
 */
using ZaldeTec.DataHandlers;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.DataSet;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZaldeTec.Transformations;

public interface ITransformationFactory
{
    Task<ITransformation> CreateTransformation(AbstractDatabaseHandler dbHandler, List<DataSetFieldViewModel> fields,
        DataSetTransformationViewModel transformationViewModel, DataSource dataSource, string? defaultConnectionString);

    /// <summary>
    /// Builds one transformation from a whole list of transformation view models. Unlike
    /// CreateTransformation, it is synchronous.
    /// </summary>
    ITransformation CreateTransformationPack(AbstractDatabaseHandler dbHandler, List<DataSetFieldViewModel> fields,
        List<DataSetTransformationViewModel> transformationPack, DataSource dataSource, string? defaultConnectionString);
}
