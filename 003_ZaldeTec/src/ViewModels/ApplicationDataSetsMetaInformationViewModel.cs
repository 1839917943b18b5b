/*
 * Holds a list of application data set meta information entries, which starts as an empty list
 * rather than null.
 */
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;

namespace ZaldeTec.ViewModels;

public class ApplicationDataSetsMetaInformationViewModel
{
    public List<ApplicationDataSetsMetaInformationDto> Data { get; set; } = new();
}
