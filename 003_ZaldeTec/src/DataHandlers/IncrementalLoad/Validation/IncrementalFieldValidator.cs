/*
 * Checks that a dataset field can drive incremental loads. Its DataType must be Numeric, Decimal,
 * Date or DateTime; otherwise validation reports a message naming the field's column and alias.
 */
namespace ZaldeTec.DataHandlers.IncrementalLoad.Validation
{
    public sealed class IncrementalFieldValidator : FluentValidation.AbstractValidator<Database.Entities.DataSetField>
    {
        public IncrementalFieldValidator()
        {
            // The extension methods are called in static form: Must attaches the type predicate to
            // the DataType rule, and WithMessage builds the text from the failing field. Any type
            // outside the accepted four, such as a text field, maps to false and fails.
            FluentValidation.DefaultValidatorOptions
                .WithMessage(FluentValidation.DefaultValidatorExtensions
                                            .Must(RuleFor(dsf => dsf.DataType), ft => ft switch
                                            {
                                                Core.Enums.DataSetFieldDataType.Numeric
                                                    or Core.Enums.DataSetFieldDataType.Decimal
                                                    or Core.Enums.DataSetFieldDataType.Date
                                                    or Core.Enums.DataSetFieldDataType.DateTime
                                                    or Core.Enums.DataSetFieldDataType.DateTime => true,
                                                _ => false
                                            }),
                             dsf => $"The incremental field {dsf.ColumnName} ({dsf.ColumnAlias}) is not one of the following types: numeric, decimal, date, or date with time.");
        }
    }
}
