/*
 * Validates a dictionary by running a key validator over each key and a value validator over each
 * value, both taken from the service provider. A rule is added only for a side whose validator is
 * registered. HasAnyItemsValidators reports whether either rule exists, so a caller can drop an
 * instance that would check nothing.
 */
using System.Collections.Generic;
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;

namespace ZaldeTec.Infrastructure.Helpers.FluentValidation;

public sealed class DictionaryValidator<TKey, TValue> : AbstractValidator<Dictionary<TKey, TValue>>, ICollectionValidator
{
    private readonly IValidator<TKey> _keyValidator;
    private readonly IValidator<TValue> _valueValidator;

    public DictionaryValidator(System.IServiceProvider serviceProvider)
    {
        // GetService returns null when no validator is registered, and then no key rule is added.
        _keyValidator = serviceProvider.GetService<IValidator<TKey>>();
        if (_keyValidator != null)
        {
            RuleForEach(dct => dct.Keys).SetValidator(_keyValidator);
        }

        _valueValidator = serviceProvider.GetService<IValidator<TValue>>();
        if (_valueValidator != null)
        {
            RuleForEach(dct => dct.Values).SetValidator(_valueValidator);
        }
    }

    public bool HasAnyItemsValidators
    {
        // False when neither validator resolved, meaning the instance has no rules at all.
        get { return _keyValidator != null || _valueValidator != null; }
    }
}
