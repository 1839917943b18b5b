/*
 * Localizable business exception with only the implicit parameterless constructor, so it carries
 * no message or data.
 */
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.AppModels;

public sealed class DataSetHasAlreadyBeenAddedException : BusinessException, ILocalizable
{
    public string LocalizationKey => "TheDataSetHasAlreadyBeenAdded";
}
