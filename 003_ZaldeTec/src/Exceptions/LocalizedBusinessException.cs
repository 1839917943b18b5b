/*
 * Base for exceptions whose Message is rebuilt on every read by the subclass's
 * GenerateErrorMessage. The constructor requires a non-null localizer, and ResourceKey is left for
 * each subclass to define.
 */
using ZaldeTec.Core.Exceptions;
using Microsoft.Extensions.Localization;

namespace  ZaldeTec.Exceptions;

public abstract class LocalizedBusinessException : BusinessException
{
    protected readonly IStringLocalizer Localizer;

    protected LocalizedBusinessException(IStringLocalizer localizer) : base()
    {
        Localizer = localizer ?? throw new ArgumentNullException(nameof(localizer));
    }

    protected abstract string ResourceKey { get; }

    protected abstract string GenerateErrorMessage();

    public override string Message
    {
        get { return GenerateErrorMessage(); }
    }
}
