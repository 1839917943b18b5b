/*
 * Business exception about too many background hosts, with the three usual constructors: none, a
 * message, or a message with an inner exception.
 */
using System;
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.BackgroundServers;

public class ContainsTooMuchBackgroundHostsException : BusinessException
{
	public ContainsTooMuchBackgroundHostsException()
	{
	}

	public ContainsTooMuchBackgroundHostsException(string message)
		: base(message)
	{
	}

	public ContainsTooMuchBackgroundHostsException(string message, Exception inner)
		: base(message, inner)
	{
	}
}
