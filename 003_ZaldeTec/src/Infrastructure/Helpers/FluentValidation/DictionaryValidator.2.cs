/*
 * Validates a dictionary's keys and values using validators for the key and value types that it
 * resolves from the service provider when constructed. A per-item rule is added only for each
 * validator that resolves, and HasAnyItemsValidators reports whether any rule was added.
 */
using FluentValidation;
using FluentValidation.Validators;

namespace ZaldeTec.Infrastructure.Helpers.FluentValidation
{
    public sealed class DictionaryValidator<TKey, TValue> : AbstractValidator<Dictionary<TKey, TValue>>, ICollectionValidator
    {
        private readonly IValidator<TKey> _keyValidator;
        private readonly IValidator<TValue> _valueValidator;

        public DictionaryValidator(IServiceProvider serviceProvider)
        {
            _keyValidator = serviceProvider.GetService<IValidator<TKey>>();
            if (_keyValidator is not null)
            {
                RuleForEach(dct => dct.Keys).SetValidator(_keyValidator);
            }
            _valueValidator = serviceProvider.GetService<IValidator<TValue>>();
            if (_valueValidator is not null)
            {
                RuleForEach(dct => dct.Values).SetValidator(_valueValidator);
            }
        }

        /// <summary>
        /// When this is false no rule was added, so any dictionary passes validation.
        /// </summary>
        public bool HasAnyItemsValidators => _keyValidator is not null || _valueValidator is not null;
    }
}
