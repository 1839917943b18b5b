using ZaldeTec.Database.Entities;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.DataConnectionHandlers.Interfaces;

/// <summary>
/// A data source's connection form: its fields, and the stored parameters mapped back to them.
/// </summary>
public interface IDataConnectionHandler
{
    List<ParameterWithLocalization> GetDataSourceParameters();

    /// <summary>
    /// The password field stays empty unless isNeedPassword is set.
    /// </summary>
    Dictionary<string, string> PrepareDataSourceFieldParameters(List<DataSourceParameter> dataSourceParameters, bool isNeedPassword = false);
}
