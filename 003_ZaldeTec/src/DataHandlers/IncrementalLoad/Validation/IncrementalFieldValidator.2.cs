/*
 * Accepts a DataSetField as an incremental field only if its DataType is NumericId,
 * NumericDecimalPlace, Date or DateWithTime. Any other type fails with a message that names the
 * column and its alias.
 */
using FluentValidation;

using ZaldeTec.Core.Enums;
using ZaldeTec.Models;

namespace ZaldeTec.DataHandlers.IncrementalLoad.Validation;

public sealed class IncrementalFieldValidator : AbstractValidator<DataSetField>
{
	public IncrementalFieldValidator()
	{
		RuleFor(dsf => dsf.DataType)
			.Must(ft => ft is
				DataSetFieldDataType.NumericId or
				DataSetFieldDataType.NumericDecimalPlace or
				DataSetFieldDataType.Date or
				DataSetFieldDataType.DateWithTime)
			.WithMessage(dsf => $"The incremental field {dsf.ColumnName} ({dsf.ColumnAlias}) is not one of the following types: numeric, decimal, date, or date with time.");
	}
}
