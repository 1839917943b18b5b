/*
 * Holds a license job's progress: total and processed counts, plus start and expected finish as
 * strings.
 */
namespace ZaldeTec.DTOs.LicenseDTOs;

public sealed class LicenseJobInfoDto
{
    public int Total { get; set; }

    public int Processed { get; set; }

    public string StartAt { get; set; }

    public string PossibleFinishAt { get; set; }
}
