/*
 * Turns a failed FluentValidation result into one ValidationException; a valid result returns with
 * no effect.
 */
using FluentValidation;
using FluentValidation.Results;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;

internal static class ExternalDashboardChangeConverterValidation
{
    internal static void ThrowIfInvalid(ValidationResult result, JsonElement source)
    {
        if (result.IsValid)
        {
            return;
        }

        // Each error message is prefixed with the raw JSON of the offending element, and the
        // messages are joined with "; ".
        IEnumerable<string> messages = result.Errors.Select(error => $"Object: {source.GetRawText()}, Error: {error.ErrorMessage}");
        throw new ValidationException($"Validation failed: {string.Join("; ", messages)}");
    }
}
