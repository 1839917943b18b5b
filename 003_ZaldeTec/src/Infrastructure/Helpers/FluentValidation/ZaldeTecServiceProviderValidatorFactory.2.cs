/*
 * Supplies FluentValidation validators from the service provider, and for Dictionary types falls
 * back to a DictionaryValidator built over the provider.
 */
using FluentValidation;

namespace ZaldeTec.Infrastructure.Helpers.FluentValidation;

/// <summary>
/// Резолвит валидаторы напрямую из DI.
/// </summary>
public sealed class ZaldeTecServiceProviderValidatorFactory : IValidatorFactory {
    private readonly IServiceProvider _serviceProvider;

    public ZaldeTecServiceProviderValidatorFactory
        (IServiceProvider serviceProvider) {
        _serviceProvider = serviceProvider;
    }

    public IValidator<T> GetValidator<T>() {
        return (IValidator<T>)GetValidator(typeof(T));
    }

    public IValidator GetValidator(Type type) {
        // Builds the closed interface to look up; for a type Order this is IValidator<Order>.
        Type validatorType = typeof(IValidator<>).MakeGenericType(type);
        IValidator? validator =
            _serviceProvider.GetService(validatorType) as IValidator;

        if (
            validator is not null)
 {
            return validator;
        }

        // For a closed Dictionary<K,V>, a DictionaryValidator<K,V> is constructed with the
        // provider and returned only if HasAnyItemsValidators is true.
        if (
            type.IsGenericType &&
            typeof(Dictionary<,>) == type.GetGenericTypeDefinition()) {
            Type[] dictionaryGenericTypes = type.GetGenericArguments();

            Type dictionaryValidatorType =
                typeof(DictionaryValidator<,>).MakeGenericType(
                    dictionaryGenericTypes);

            ICollectionValidator? dictionaryValidator =
                Activator.CreateInstance(dictionaryValidatorType,
                    _serviceProvider) as ICollectionValidator;

            if (dictionaryValidator!.HasAnyItemsValidators) {
                return dictionaryValidator;
            }
        }

        // A type with no registered or usable validator yields null, and the generic overload then
        // casts that null.
        return null!;
    }
}
