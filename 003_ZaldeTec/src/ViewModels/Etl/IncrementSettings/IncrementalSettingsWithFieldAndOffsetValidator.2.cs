/*
 * Validates settings that select rows by a field with an offset. The converter uses it after
 * deserializing a ByFieldAndOffset payload. Type must be exactly that mode, and FieldId and
 * FieldOffset must both be positive.
 */
using FluentValidation;
using ZaldeTec.DataHandlers.Enums;

namespace ZaldeTec.ViewModels.Etl.IncrementSettings
{
    /// <summary>
    /// Валидатор параметров обновления с указанием колонки и смещения
    /// </summary>
    public sealed class IncrementalSettingsWithFieldAndOffsetValidator : AbstractValidator<IncrementSettingsWithFieldAndOffsetViewModel>
    {
        /// <summary>
        /// Инициализирует экземпляр класса
        /// </summary>
        public IncrementalSettingsWithFieldAndOffsetValidator()
        {
            RuleFor(x => x.Type)
                .IsInEnum()
                .Equal(IncrementalTransferMode.ByFieldAndOffset)
                .WithMessage("Incorrect type of incremental update settings");
            
            // For an int, NotEmpty rejects 0 and GreaterThan(0) also rejects negatives such as -3.
            // WithMessage replaces only the GreaterThan message.
            RuleFor(x => x.FieldId)
                .NotEmpty()
                .GreaterThan(0)
                .WithMessage("The value of the FieldId field in the API request must be greater than 0");
            
            RuleFor(x => x.FieldOffset)
                .NotEmpty()
                .GreaterThan(0)
                .WithMessage("The value of the FieldOffset field in the API request must be greater than 0");
        }
    }
}
