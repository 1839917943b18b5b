/*
 * Builds transformations from a database handler, the dataset fields and a transformation view
 * model. A single transformation is created asynchronously, while a pack is built synchronously
 * from a list of view models. The data source and the default connection string are optional and
 * default to null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ZaldeTec.DataHandlers;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations
{
    public interface ITransformationFactory
    {
        Task<ITransformation> CreateTransformation(AbstractDatabaseHandler dbHandler
            , List<DataSetFieldViewModel> fields
            , DataSetTransformationViewModel transformationViewModel
            , DataSource dataSource = null
            , string defaultConnectionString = null);

        /// <summary>
        /// Takes a list of transformation view models in place of one.
        /// </summary>
        ITransformation CreateTransformationPack(AbstractDatabaseHandler dbHandler
            , List<DataSetFieldViewModel> fields
            , List<DataSetTransformationViewModel> transformationPack
            , DataSource dataSource = null
            , string defaultConnectionString = null);
    }
}
