/*
 * Pairs a status with a string id; both are set only during initialization.
 */
namespace ZaldeTec.DTOs.DataSetDTOs;

public sealed class LoadDataSetResponseDto
{
    public string Status { get; init; }
    public string Id { get; init; }
}
