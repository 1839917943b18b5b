/*
 * Optionally carries the ticket text in a get-only Ticket property. Only the constructors that
 * take a ticket string ahead of the message set it. With a single string argument, that string is
 * the message and Ticket stays null.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.UserAuth.Kerberos;

public sealed class KerberosTicketException : BusinessException
{
    public string Ticket { get; }

    public KerberosTicketException() : base() { }

    public KerberosTicketException(string message) : base(message) { }

    public KerberosTicketException(string ticket, string message) : base(message)
    {
        Ticket = ticket;
    }

    public KerberosTicketException(string message, Exception inner) : base(message, inner) { }

    public KerberosTicketException(string ticket, string message, Exception inner) : base(message, inner)
    {
        Ticket = ticket;
    }
}
