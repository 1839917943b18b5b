/*
 * Resolves a validator for a type from dependency injection. For Dictionary<,> types with no
 * registered validator, it falls back to a dictionary validator built on the fly, provided the key
 * or value type has one. Any other unregistered type yields null.
 */
using System.Collections.Generic;
using FluentValidation;

namespace ZaldeTec.Helpers.FluentValidation;

public class ZaldeTecServiceProviderValidatorFactory : IValidatorFactory
{
    private readonly IServiceProvider _serviceProvider;

    public ZaldeTecServiceProviderValidatorFactory(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public IValidator<T>? GetValidator<T>()
    {
        return (IValidator<T>?)GetValidator(typeof(T));
    }

    public IValidator? GetValidator(Type type)
    {
        var validatorType = typeof(IValidator<>).MakeGenericType(type);
        if (_serviceProvider.GetService(validatorType) is IValidator validator)
            return validator;

        // Registered validators win, so this path runs only for closed Dictionary types with none
        // registered, and it creates a new instance on each call.
        if (type.IsGenericType && typeof(Dictionary<,>) == type.GetGenericTypeDefinition())
        {
            var validatorGeneric =
                (ICollectionValidator?)Activator.CreateInstance(typeof(DictionaryValidator<,>).MakeGenericType(type.GetGenericArguments()), _serviceProvider);

            // Example: for Dictionary<string, T> where only IValidator<T> is registered, the value
            // rules apply and the instance is returned; with neither type registered it is
            // discarded.
            if (validatorGeneric!.HasAnyItemsValidators)
                return validatorGeneric;
        }

        return null;
    }
}
