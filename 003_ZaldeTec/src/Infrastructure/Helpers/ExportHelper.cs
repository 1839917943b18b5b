/*
 * Builds text and format strings for exports: a localized one-line summary of the applied
 * dashboard filters, and number-format codes for each dataset field type. The codes are either
 * fixed or taken from a culture's date and time patterns. The methods are independent and keep no
 * state.
 */
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Resources;
using ZaldeTec.Resources.FileResources;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace ZaldeTec.Infrastructure.Helpers;

public static class ExportHelper
{
    public static string GetFiltersDescription(IStringLocalizer<SharedResource> stringLocalizer, List<DataConfigItem> itemDataConfigs)
    {
        var jsonFile = FileResources.filterTypes;
        // The filter-type catalogue is read from an embedded JSON resource on every call; its four
        // lists map a filter type name to a display title.
        var filterTypes = JsonSerializer.Deserialize<FilterTypes>(Encoding.UTF8.GetString(jsonFile));

        var description = $"{stringLocalizer["Filters"].ToString()}";
        for (int i = 0; i < itemDataConfigs.Count; i++)
        {
            var itemDataConfig = itemDataConfigs[i];

            // Searches the String, Boolean, Numeric and Datetime lists in that order and takes the
            // first match; if none matches, the raw enum name is shown.
            var title = filterTypes.String.FirstOrDefault(f => f.Name == itemDataConfig.Properties.FilterType.ToString())?.Title
                            ?? filterTypes.Boolean.FirstOrDefault(f => f.Name == itemDataConfig.Properties.FilterType.ToString())?.Title
                            ?? filterTypes.Numeric.FirstOrDefault(f => f.Name == itemDataConfig.Properties.FilterType.ToString())?.Title
                            ?? filterTypes.Datetime.FirstOrDefault(f => f.Name == itemDataConfig.Properties.FilterType.ToString())?.Title
                            ?? itemDataConfig.Properties.FilterType.ToString();
            if (itemDataConfig?.Properties?.Values != null)
            {
                description += $" {itemDataConfig.Properties.Title} {title} {string.Join(",", itemDataConfig.Properties.Values)}";
            }
            // A comma follows every item but the last, even an item skipped for having no values.
            // For example, a first filter titled Region with values a and b and a second filter
            // without values give the localized Filters word, then " Region <title> a,b,".
            if (i != itemDataConfigs.Count - 1)
            {
                description += ",";
            }
        }

        return description;
    }

    /// <summary>
    /// Codes use spreadsheet number-format syntax: @ marks text, # and 0 are digit placeholders
    /// with a thousands comma, and unlisted types fall back to General.
    /// </summary>
    public static string GetNumberFormat(DataSetFieldDataType dataType)
    {
        return dataType switch
        {
            DataSetFieldDataType.String => "@", // Text
            DataSetFieldDataType.Numeric => "#,##0", // Integer
            DataSetFieldDataType.Decimal => "#,##0.00", // Float
            DataSetFieldDataType.Date => "yyyy-MM-dd", // Date
            DataSetFieldDataType.Time => "HH:mm:ss", // Time
            DataSetFieldDataType.DateTime => "yyyy-MM-dd HH:mm:ss", // DateTime
            _ => "General"

        };
    }

    /// <summary>
    /// Only date and time types use the culture. For example, en-US gives M/d/yyyy for Date,
    /// h:mm:ss tt for Time and the two joined by a space for DateTime, while text and numeric types
    /// reuse the fixed codes above.
    /// </summary>
    public static string GetNumberFormat(DataSetFieldDataType dataType, CultureInfo culture)
    {
        return dataType switch
        {
            DataSetFieldDataType.String => GetNumberFormat(dataType), // Text
            DataSetFieldDataType.Numeric => GetNumberFormat(dataType), // Integer
            DataSetFieldDataType.Decimal => GetNumberFormat(dataType), // Float
            DataSetFieldDataType.Date => culture.DateTimeFormat.ShortDatePattern,
            DataSetFieldDataType.Time => culture.DateTimeFormat.LongTimePattern,
            DataSetFieldDataType.DateTime => culture.DateTimeFormat.ShortDatePattern + " " + culture.DateTimeFormat.LongTimePattern, // DateTime
            _ => "General"

        };
    }
}
