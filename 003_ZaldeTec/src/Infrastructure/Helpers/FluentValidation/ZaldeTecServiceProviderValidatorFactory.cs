/*
 * Resolves validators by building the closed IValidator<T> type for a model type and asking the
 * service provider for it. A direct registration always wins. For Dictionary<,> types with no
 * registration, it builds a DictionaryValidator from the key and value validators instead.
 * Otherwise it returns null, and the model is not validated.
 */
using System;
using System.Collections.Generic;
using FluentValidation;

namespace ZaldeTec.Infrastructure.Helpers.FluentValidation;

public sealed class ZaldeTecServiceProviderValidatorFactory : IValidatorFactory
{
    private readonly IServiceProvider _serviceProvider;

    public ZaldeTecServiceProviderValidatorFactory(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public IValidator<T> GetValidator<T>()
    {
        // A null from the non-generic overload stays null after the cast.
        return (IValidator<T>)GetValidator(typeof(T));
    }

    public IValidator GetValidator(Type type)
    {
        var validatorType = typeof(IValidator<>).MakeGenericType(type);
        var instance = _serviceProvider.GetService(validatorType);
        if (instance is IValidator validator)
        {
            return validator;
        }

        if (type.IsGenericType && typeof(Dictionary<,>) == type.GetGenericTypeDefinition())
        {
            var dictionaryCollectionValidatorType = typeof(DictionaryValidator<,>).MakeGenericType(type.GetGenericArguments());
            // The service provider is passed as the constructor argument. For Dictionary<string,
            // Order>, this builds DictionaryValidator<string, Order>, which is returned only if a
            // string or Order validator exists.
            if (Activator.CreateInstance(dictionaryCollectionValidatorType, [_serviceProvider ]) is ICollectionValidator dictionaryValidator && dictionaryValidator.HasAnyItemsValidators)
            {
                return dictionaryValidator;
            }
        }

        return null;
    }
}
