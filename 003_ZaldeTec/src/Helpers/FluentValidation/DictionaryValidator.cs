/*
 * Validates every key and every value of a dictionary with whatever validators the service
 * provider has registered for the key and value types, adding a rule only for the ones it finds.
 */
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;

namespace ZaldeTec.Helpers.FluentValidation;

public sealed class DictionaryValidator<TKey, TValue> : AbstractValidator<Dictionary<TKey, TValue>>, ICollectionValidator
{
    private readonly IValidator<TKey>? _keyValidator;
    private readonly IValidator<TValue>? _valueValidator;

    public DictionaryValidator(IServiceProvider serviceProvider)
    {
        _keyValidator = serviceProvider.GetService<IValidator<TKey>>();
        if (_keyValidator != null)
            RuleForEach(dct => dct.Keys).SetValidator(_keyValidator);

        _valueValidator = serviceProvider.GetService<IValidator<TValue>>();
        if (_valueValidator != null)
            RuleForEach(dct => dct.Values).SetValidator(_valueValidator);
    }

    /// <summary>
    /// False means neither type has a registered validator, so the instance would check nothing;
    /// the factory uses this to return null instead.
    /// </summary>
    public bool HasAnyItemsValidators => _keyValidator != null || _valueValidator != null;
}
