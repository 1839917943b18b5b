/*
 * Guards integer identifiers. ThrowIfDefaultIdentifier throws ArgumentOutOfRangeException only for
 * zero, with a Russian message chosen by identifier type. ThrowIfDefaultOrNegativeIdentifier runs
 * that check first and then also rejects negative values. The compiler fills in the argument
 * expression and the calling member, so each message names the expression and method at the call
 * site.
 */
using System.Runtime.CompilerServices;

namespace ZaldeTec.Core.Infrastructure.Helpers;

/// <summary>
/// [ru]Статический класс, предоставляющий методы проверки идентификаторов на их корректность [/ru]
/// </summary>
public static class IdentifierArgumentCheckHelper
{
    const string DEFAULT_IDENTIFIER_GOT_MESSAGE_FORMAT = "Параметр идентификатора '{0}' с значением по умолчанию не может быть обработан методом '{1}'";
    const string NEGATIVE_IDENTIFIER_GOT_MESSAGE_FORMAT = "Параметр идентификатора '{0}' с отрицательным значением не может быть обработан методом '{1}'";
    const string DATASET_DEFAULT_IDENTIFIER_GOT_MESSAGE_FORMAT = "Параметр идентификатора Набора данных '{0}' с значением по умолчанию не может быть обработан методом '{1}'";
    const string DATASOURCE_DEFAULT_IDENTIFIER_GOT_MESSAGE_FORMAT = "Параметр идентификатора Источника данных '{0}' с значением по умолчанию не может быть обработан методом '{1}'";

    /// <param name="identifierType">[ru]Тип идентификатора [/ru]</param>
    /// <param name="callerName">[ru]Используется только с значением по умолчанию! Передачей значения в этот параметр можно указать имя метода в сообщении исключения.[/ru]</param>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public static void ThrowIfDefaultIdentifier(int argument, IdentifierType identifierType = IdentifierType.Undefined,
        [CallerArgumentExpression(nameof(argument))] string? paramName = null, [CallerMemberName] string callerName = null!)
    {
        // Any nonzero value, negatives included, returns here; negatives are rejected only by the
        // companion method.
        if (argument != default(int))
            return;

        // Dataset and Datasource get their own wording; every other identifier type uses the
        // generic template.
        string msg = identifierType switch
        {
            IdentifierType.Dataset => string.Format(DATASET_DEFAULT_IDENTIFIER_GOT_MESSAGE_FORMAT, paramName, callerName),
            IdentifierType.Datasource => string.Format(DATASOURCE_DEFAULT_IDENTIFIER_GOT_MESSAGE_FORMAT, paramName, callerName),
            _ => string.Format(DEFAULT_IDENTIFIER_GOT_MESSAGE_FORMAT, paramName, callerName),
        };

        throw new ArgumentOutOfRangeException(paramName, argument, msg);
    }

    /// <summary>
    /// [ru]Выбрасывает исключение если argument отрицательный или равен значению по умолчанию[/ru]
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public static void ThrowIfDefaultOrNegativeIdentifier(this int argument, IdentifierType identifierType = IdentifierType.Undefined,
        [CallerArgumentExpression(nameof(argument))] string paramName = null!, [CallerMemberName] string? callerName = null)
    {
        // paramName and callerName are passed explicitly so the message names the original caller
        // and expression instead of this helper.
        ThrowIfDefaultIdentifier(argument, identifierType, paramName, callerName);

        // Example: 0 throws the default-value message, -5 passes the zero check and throws here,
        // and 7 returns without throwing.
        if (argument < default(int))
        {
            var msg = string.Format(NEGATIVE_IDENTIFIER_GOT_MESSAGE_FORMAT, paramName, callerName);
            throw new ArgumentOutOfRangeException(paramName, argument, msg);
        }
    }
}
