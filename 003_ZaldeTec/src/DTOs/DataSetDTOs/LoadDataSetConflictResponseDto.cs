/*
 * Pairs an integer transfer id with a status string; both stay writable after construction.
 */
namespace ZaldeTec.DTOs.DataSetDTOs;

public class LoadDataSetConflictResponseDto
{
    public int TransferId { get; set; }
    public string Status { get; set; }
}
