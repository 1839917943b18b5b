/*
 * Holds a database name and a nullable timeout, both set only during initialization.
 */
namespace ZaldeTec.DTOs.DataConnectionHandlersDTOs;
public sealed record ConnectionStringParametersDTO
{
    public string DatabaseName { get; init; }
    public int? Timeout { get; init; }
}
