/*
 * Exposes the database handler, the dataset fields and the transformation view model that a
 * transformation needs.
 */
using System.Collections.Generic;
using ZaldeTec.DataHandlers;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations
{
    public interface ITransformationContext
    {
        AbstractDatabaseHandler DatabaseHandler { get; }
        List<DataSetFieldViewModel> Fields { get; }
        DataSetTransformationViewModel Transformation { get; }
    }
}
