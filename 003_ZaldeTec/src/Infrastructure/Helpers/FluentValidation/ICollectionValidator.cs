using FluentValidation;

namespace ZaldeTec.Infrastructure.Helpers.FluentValidation
{
    /// <summary>
    /// Валидатор представляющий коллекцию валидаторов для одного свойства
    /// </summary>
    public interface ICollectionValidator : IValidator
    {
        /// <summary>
        /// Tells whether any validators apply to the collection's individual items.
        /// </summary>
        bool HasAnyItemsValidators { get; }
    }
}
