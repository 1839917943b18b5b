/*
 * Builds a replacer from an application, its current and target data sets, and a user id.
 */
using ZaldeTec.Models;

namespace ZaldeTec.Services.Interfaces.AppModels.DataSetReplacers;

public interface IDataSetReplacerFactory
{
    IDataSetReplaceable CrateDataSetReplacer(Application application, DataSet currentDataSet, DataSet targetDataSet,
        string userId);
}
