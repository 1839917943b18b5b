/*
 * Pairs a data field type id with an optional title, both set through the two-argument
 * constructor.
 */
namespace ZaldeTec.ViewModels.DataSet.External.GetDataFieldDataTypes;

public sealed record ExternalDataFieldDataTypeResponse
{
    public int Id { get; init; }
    
    public string? Title { get; init; }

    public ExternalDataFieldDataTypeResponse(int id, string? title) =>
        (Id, Title) = (id, title);
}
