/*
 * Option record for duplicating an application, with one flag for datasets.
 */
namespace ZaldeTec.DTOs.ApplicationDTOs;

public record DuplicateApplicationOptionsDTO(bool DuplicateDatasets);
