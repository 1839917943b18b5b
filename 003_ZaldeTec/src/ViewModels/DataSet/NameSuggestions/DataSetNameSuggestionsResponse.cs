/*
 * Reports whether a data-set name is taken, plus an array of suggested names.
 */
namespace ZaldeTec.ViewModels.DataSet.NameSuggestions;

public record DataSetNameSuggestionsResponse(bool Taken, string[] Suggestions);
