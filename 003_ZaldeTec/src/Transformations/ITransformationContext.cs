/*
 * Bundles the database handler, dataset fields and transformation view model that a transformation
 * works with.
 */
using ZaldeTec.DataHandlers;
using ZaldeTec.ViewModels.DataSet;
using System.Collections.Generic;

namespace ZaldeTec.Transformations;

public interface ITransformationContext
{
    AbstractDatabaseHandler DatabaseHandler { get; }
    List<DataSetFieldViewModel> Fields { get; }
    DataSetTransformationViewModel Transformation { get; }
}
