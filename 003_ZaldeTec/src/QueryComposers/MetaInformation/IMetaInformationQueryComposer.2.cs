using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.QueryComposers.MetaInformation;

/// <summary>
/// Интерфейс композер запросов, который позволяет управлять построением LCMI запросов.
/// </summary>
public interface IMetaInformationQueryComposer
{
    /// <summary>
    /// Метод, создающий запросы мета информации с поддержкой требуемой СУБД или с поддержкой значений по умолчанию, если СУБД не поддерживается.
    /// </summary>
    /// <returns>Запрос на получения агрегированной мета информации в разных СУБД</returns>
    /// <exception cref="DataSourceTypeNotSupportedException"></exception>
    QueryBuilder ConstructMetaInformationQueryOrDefault();
}
