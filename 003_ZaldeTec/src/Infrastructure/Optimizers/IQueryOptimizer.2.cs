using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryComposers;

namespace ZaldeTec.Infrastructure.Optimizers;

/// <summary>
/// Контракт, который занимается анализом и конвертацией запросов в более эффективный вид
/// </summary>
public interface IQueryOptimizer
{
    /// <summary>
    /// Метод оптимизации запроса.
    /// </summary>
    /// <remarks>Или возвращает оптимизированый запрос или принимает и возвращает такой запрос, к которому применимы правила оптимизации</remarks>
    /// <param name="query">Исходный запрос, который необходимо оптимизировать</param>
    /// <returns>Экземпляр запроса <see cref="QueryBuilder"/></returns>
    QueryBuilder GetOptimizedQuery(ReadOnlyQuery query);
}
