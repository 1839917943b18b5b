using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZaldeTec.Core.Configuration.Interfaces;

namespace ZaldeTec;

/// <summary>
/// Методы расширение для <see cref="IConfiguration"/>
/// </summary>
public static class IConfigurationExtensions
{
    #region Пространство имен: Методы расширения для IConfiguration.

    #region  Объявление метода расширения: AddOptions<T>().

    /// <summary>
    /// Метод расширения для добавления настроек в конфигурацию.
    /// </summary>
    /// <typeparam name="T">Конфигурация.</typeparam>
    /// <param name="configuration">Конфигурация приложения.</param>
    /// <param name="services">Коллекция сервисов.</param>
    public static T AddOptions<T>(this IConfiguration configuration, IServiceCollection services) where T : class, ISettings, new()
    {
        // The new() constraint allows an instance to be created before binding. Section is read
        // from this fresh instance, so it has to be known without any bound values.
        var options = new T();
        // GetSection does not return null. A missing section comes back empty, so both the
        // returned object and the registered options keep their constructor defaults.
        var section = configuration.GetSection(options.Section);

        // Registers T for options injection. The injected instances are bound on their own and are
        // not this returned object.
        services.Configure<T>(section);
        // The instance is bound now so the caller can use the settings while services are still
        // being registered.
        section.Bind(options);

        return options;
    }

    #endregion

    #endregion
}
