/*
 * Builds a registry in the static constructor, holding one instance of each concrete
 * AbstractDataHandler subclass in that class's assembly. Lookups return Copy of the matching
 * registered handler. The listing projects each handler to its type and category for views. The
 * To... extension methods narrow a handler to one capability interface and throw a descriptive
 * exception when it does not implement that interface.
 */
using ZaldeTec.DataHandlers;
using ZaldeTec.Models.Enums;
using ZaldeTec.ViewModels.DataSource;

namespace ZaldeTec.Helpers;

public static class DataHandlerHelper
{
    /// <summary>
    /// Filled only by the static constructor, with one instance per concrete handler class, in the
    /// order GetTypes yields them.
    /// </summary>
    internal static List<AbstractDataHandler> AllDataHandlers { get; }

    static DataHandlerHelper()
    {
        AllDataHandlers = new List<AbstractDataHandler>();
        var types = typeof(AbstractDataHandler).Assembly.GetTypes()
            .Where(w => !w.IsAbstract && typeof(AbstractDataHandler).IsAssignableFrom(w) && w != typeof(AbstractDataHandler))
            .ToArray();

        foreach (var type in types)
        {
            // Each handler type needs a public parameterless constructor; otherwise GetConstructor
            // returns null, Invoke fails, and the whole type initializer fails with it.
            var instance = type.GetConstructor(new Type[]{ }).Invoke(null) as AbstractDataHandler;
            AllDataHandlers.Add(instance);
        }
    }

    public static AbstractDataHandler GetDataHandlerByType(DataSourceType dataSourceType)
    {
        // If two handlers report the same Type, the first registered one wins.
        return AllDataHandlers.FirstOrDefault(f => f.Type == dataSourceType).Copy();
    }

    public static List<DataSourceTypeViewModel> GetDataSourceTypes()
    {
        return AllDataHandlers.Where(w => w != null)
            .Select(s => new DataSourceTypeViewModel
            {
                Type = s.Type,
                Category = s.DataSourceCategory
            })
            .ToList();
    }

    public static IDataSource ToIDataSource(this AbstractDataHandler dataHandler)
    {
        // Checking the interface first gives a readable message instead of an
        // InvalidCastException.
        if (dataHandler is not IDataSource)
        {
            throw new Exception("Specified data type cannot be used as a data source");
        }

        // Returning without a cast compiles only if AbstractDataHandler is itself an IDataSource,
        // so here the check can reject only a null handler.
        return dataHandler;
    }

    public static IFileDataSource ToIFileDataSource(this AbstractDataHandler dataHandler)
    {
        if (dataHandler is not IFileDataSource)
        {
            throw new Exception("Specified data type cannot be used as a file data source");
        }

        return (IFileDataSource)dataHandler;
    }

    public static IRestAPIDataSource ToIRestAPIDataSource(this AbstractDataHandler dataHandler)
    {
        if (dataHandler is not IRestAPIDataSource)
        {
            throw new Exception("Specified data type cannot be used as a REST API data source");
        }

        return (IRestAPIDataSource)dataHandler;
    }

    public static IDatabaseSource ToIDatabaseSource(this AbstractDataHandler dataHandler)
    {
        if (dataHandler is not IDatabaseSource)
        {
            throw new Exception("Specified data type cannot be used as a database source");
        }

        return (IDatabaseSource)dataHandler;
    }

    public static IDataWarehouse ToIDataWarehouse(this AbstractDataHandler dataHandler)
    {
        if (dataHandler is not IDataWarehouse)
        {
            throw new Exception("Specified data type cannot be used as a data warehouse");
        }

        return (IDataWarehouse)dataHandler;
    }

    public static IStorable ToIStorable(this AbstractDataHandler dataHandler)
    {
        // The "as" yields null for a non-storable handler, but the check below throws before that
        // null could be returned.
        var storable = dataHandler as IStorable;
        if (dataHandler is not IStorable)
        {
            throw new Exception("Specified data type cannot be used as a storable");
        }

        return storable;
    }
}
