using FluentValidation;

namespace ZaldeTec.Infrastructure.Helpers.FluentValidation;

/// <summary>
/// Валидатор полей коллекции объектов
/// </summary>
public interface ICollectionValidator : IValidator
{
    /// <summary>
    /// Проверка на наличие дочерних валидаторов
    /// </summary>
    /// <returns>Результат</returns>
    bool HasAnyItemsValidators { get; }
}
