/*
 * Turns a failed FluentValidation result into one ValidationException listing every error.
 */
using FluentValidation;
using FluentValidation.Results;
using System.Text.Json;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor.Helpers;

public static class ExceptionConvertorHelper
{
    public static void ThrowException(ValidationResult result, JsonElement rootElement)
    {
        // Each error repeats the raw JSON: two errors give "Validation failed: Object: {...},
        // Error: A; Object: {...}, Error: B".
        if (!result.IsValid) throw new ValidationException($"Validation failed: {string.Join("; ", from e in result.Errors select $"Object: {rootElement.GetRawText()}, Error: {e.ErrorMessage}")}");
    }
}
